/*
 * Keeps hub bindings of subscriptions. Setting released_at ends a binding without deleting its
 * row. Apart from ListBySubscription with activeOnly false, each read and update here acts only on
 * active rows. The INSERT itself enforces the hub licence count, and a partial unique index allows
 * one active binding per instance id within a subscription. Credential hashes are compared in
 * fixed time, and the boolean results tell a successful change apart from a released or unknown
 * binding.
 */
using System.Security.Cryptography;
using System.Text;
using Jalvivex.Licensing.Server.Host;
using Models;
using Npgsql;

namespace DBMS;

/// <summary>Hubs bound to subscriptions (table <c>hub_bindings</c>); a binding is active until released.</summary>
public class HubBindingRepository
{
    private const string Columns =
        "SELECT id, id_subscription, hub_instance_id, hub_install_id, bound_at, bound_ip_address, released_at FROM hub_bindings";

    private readonly SqlRunner _sql;

    internal HubBindingRepository(SqlRunner sql) => _sql = sql;

    /// <summary>
    /// The partial unique index allows at most one such active row, so this returns it or null.
    /// </summary>
    public HubBinding? FindActiveByInstanceAndSubscription(string hubInstanceId, Guid idSubscription)
        => _sql.Single(
            $"{Columns} WHERE hub_instance_id = @hubInstanceId AND id_subscription = @idSubscription AND released_at IS NULL",
            Map, ("hubInstanceId", hubInstanceId), ("idSubscription", idSubscription));

    public HubBinding? GetActive(Guid id)
        => _sql.Single($"{Columns} WHERE id = @id AND released_at IS NULL", Map, ("id", id));

    public List<HubBinding> ListBySubscription(Guid idSubscription, bool activeOnly)
        => _sql.Query(
            $"{Columns} WHERE id_subscription = @idSubscription AND (NOT @activeOnly OR released_at IS NULL) ORDER BY bound_at, seq",
            Map, ("idSubscription", idSubscription), ("activeOnly", activeOnly));

    public int CountActiveBySubscription(Guid idSubscription)
        => Convert.ToInt32(_sql.Scalar(
            "SELECT count(*) FROM hub_bindings WHERE id_subscription = @idSubscription AND released_at IS NULL",
            ("idSubscription", idSubscription)));

    /// <summary>
    /// Inserts an active binding only while the subscription has fewer than <paramref name="hubLicenses"/>
    /// active bindings (one statement); returns whether it was inserted.
    /// </summary>
    public bool TryAddUnderHubQuota(Guid id, Guid idSubscription, string hubInstanceId, Guid idUser,
        string hubCredentialHash, int hubLicenses, string bindingVersion, string? boundIpAddress, string? hubInstallId)
        => _sql.Execute(
            """
            INSERT INTO hub_bindings (id, id_subscription, hub_instance_id, hub_install_id, id_user,
                                      hub_credential_hash, binding_version, bound_ip_address, bound_at)
            SELECT @id, @idSubscription, @hubInstanceId, @hubInstallId::text, @idUser,
                   @hubCredentialHash, @bindingVersion, @boundIpAddress::text, @now
            WHERE (SELECT count(*) FROM hub_bindings
                   WHERE id_subscription = @idSubscription AND released_at IS NULL) < @hubLicenses
            """,
            ("id", id), ("idSubscription", idSubscription), ("hubInstanceId", hubInstanceId),
            ("hubInstallId", hubInstallId), ("idUser", idUser), ("hubCredentialHash", hubCredentialHash),
            ("bindingVersion", bindingVersion), ("boundIpAddress", boundIpAddress),
            ("now", LicensingTokenClock.UtcNow), ("hubLicenses", hubLicenses)) == 1;

    /// <summary>
    /// The ::uuid cast gives PostgreSQL a type for the parameter when a null releasedByUserId is
    /// sent as DBNull. Releasing an already released binding returns false and keeps the first
    /// released_at.
    /// </summary>
    public bool Release(Guid id, Guid? releasedByUserId)
        => _sql.Execute(
            """
            UPDATE hub_bindings SET released_at = @now, released_by_user_id = @releasedBy::uuid
            WHERE id = @id AND released_at IS NULL
            """,
            ("id", id), ("releasedBy", releasedByUserId), ("now", LicensingTokenClock.UtcNow)) == 1;

    /// <summary>
    /// Each of these three updates returns false, changing nothing, once the binding is released or
    /// when the id is unknown.
    /// </summary>
    public bool UpdateHubCredentialHash(Guid id, string hash)
        => UpdateActive("hub_credential_hash", id, hash);

    public bool UpdateBoundIpAddress(Guid id, string ip)
        => UpdateActive("bound_ip_address", id, ip);

    public bool UpdateHubInstallId(Guid id, string hubInstallId)
        => UpdateActive("hub_install_id", id, hubInstallId);

    /// <summary>Compares the stored credential hash of the active binding in fixed time.</summary>
    public bool VerifyHubCredential(Guid id, string credentialHash)
    {
        // A released or unknown binding, or a NULL value, fails the string pattern and returns
        // false before any comparison.
        if (_sql.Scalar("SELECT hub_credential_hash FROM hub_bindings WHERE id = @id AND released_at IS NULL",
                ("id", id)) is not string stored)
            return false;

        // FixedTimeEquals takes time that does not depend on where the bytes first differ. Inputs
        // of different byte lengths return false.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(stored), Encoding.UTF8.GetBytes(credentialHash));
    }

    // The column name is one of the constants above, never caller input.
    private bool UpdateActive(string column, Guid id, string value)
        => _sql.Execute($"UPDATE hub_bindings SET {column} = @value WHERE id = @id AND released_at IS NULL",
            ("id", id), ("value", value)) == 1;

    /// <summary>
    /// The credential hash is not mapped; it is reached only through VerifyHubCredential.
    /// </summary>
    private static HubBinding Map(NpgsqlDataReader r) => new()
    {
        Id = r.Get<Guid>("id"),
        IdSubscription = r.Get<Guid>("id_subscription"),
        HubInstanceId = r.Get<string>("hub_instance_id"),
        HubInstallId = r.GetStringOrNull("hub_install_id"),
        BoundAt = r.Get<DateTime>("bound_at"),
        BoundIpAddress = r.GetStringOrNull("bound_ip_address"),
        ReleasedAt = r.GetOrNull<DateTime>("released_at"),
    };
}
