/*
 * Stores attach grants and looks them up by the hash of their secret. Each state change is a
 * conditional UPDATE, and its affected-row count tells the caller whether the change took effect.
 * All statements go through the shared SqlRunner, so they join the caller's open transaction when
 * there is one. Expiry is measured against LicensingTokenClock.UtcNow passed as @now, not against
 * the database clock. Add stores only the hash it is given and FindActiveByHash matches by
 * equality, so a presented secret must be hashed the same way before lookup.
 */
using Jalvivex.Licensing.Server.Host;
using Models;
using Npgsql;

namespace DBMS;

/// <summary>
/// Attach tokens and registration keys (table <c>client_attach_grants</c>), stored by secret hash. A grant
/// is active while it is not revoked and expires after <see cref="LicensingTokenClock.UtcNow"/>.
/// </summary>
public class ClientAttachGrantRepository
{
    /// <summary>
    /// Shared SELECT prefix. It leaves out secret_hash, token_format and the creation columns, so
    /// Map may read only the nine columns listed here.
    /// </summary>
    private const string Columns =
        "SELECT id, id_subscription, id_hub_binding, grant_scope, label, max_uses, use_count, expires_at, revoked_at FROM client_attach_grants";

    private const string Active = "revoked_at IS NULL AND expires_at > @now";

    private readonly SqlRunner _sql;

    internal ClientAttachGrantRepository(SqlRunner sql) => _sql = sql;

    public Guid Add(Guid idHubBinding, Guid idSubscription, string grantScope, string secretHash, DateTime expiresAt,
        int? maxUses, Guid? createdByUserId, string? label, string tokenFormat)
    {
        // The id is generated here because the table has no default for it, and the caller gets it
        // back without a RETURNING clause.
        var id = Guid.NewGuid();
        // use_count starts at its column default of 0 and revoked_at stays null, so the new grant
        // is active once inserted if expiresAt is later than now. A null maxUses is stored as
        // NULL, which TryIncrementUseCount treats as unlimited. A secretHash that is already
        // stored makes the insert fail on the unique constraint.
        _sql.Execute(
            """
            INSERT INTO client_attach_grants (id, id_hub_binding, id_subscription, grant_scope, secret_hash, token_format,
                                              label, max_uses, expires_at, created_by_user_id, created_at)
            VALUES (@id, @idHubBinding, @idSubscription, @grantScope, @secretHash, @tokenFormat,
                    @label, @maxUses, @expiresAt, @createdBy, @now)
            """,
            ("id", id), ("idHubBinding", idHubBinding), ("idSubscription", idSubscription), ("grantScope", grantScope),
            ("secretHash", secretHash), ("tokenFormat", tokenFormat), ("label", label), ("maxUses", maxUses),
            ("expiresAt", expiresAt), ("createdBy", createdByUserId), ("now", LicensingTokenClock.UtcNow));
        return id;
    }

    /// <summary>
    /// secret_hash is unique, so at most one row matches. An expired or revoked grant yields null,
    /// just like an unknown hash.
    /// </summary>
    public ClientAttachGrant? FindActiveByHash(string secretHash)
        => _sql.Single($"{Columns} WHERE secret_hash = @secretHash AND {Active}", Map,
            ("secretHash", secretHash), ("now", LicensingTokenClock.UtcNow));

    /// <summary>
    /// When a binding has several active subscription-scope grants, the newest by created_at wins.
    /// seq breaks ties between rows created at the same instant.
    /// </summary>
    public ClientAttachGrant? FindActiveSubscriptionGrantByHubBinding(Guid idHubBinding)
        => _sql.Single(
            $"{Columns} WHERE id_hub_binding = @idHubBinding AND grant_scope = 'subscription' AND {Active} ORDER BY created_at DESC, seq DESC LIMIT 1",
            Map, ("idHubBinding", idHubBinding), ("now", LicensingTokenClock.UtcNow));

    /// <summary>
    /// No activity filter, so revoked and expired grants are returned too; an unknown id gives
    /// null.
    /// </summary>
    public ClientAttachGrant? Get(Guid id)
        => _sql.Single($"{Columns} WHERE id = @id", Map, ("id", id));

    /// <summary>All grants of the subscription, newest first.</summary>
    public List<ClientAttachGrant> ListBySubscription(Guid idSubscription)
        => _sql.Query($"{Columns} WHERE id_subscription = @idSubscription ORDER BY created_at DESC, seq DESC", Map,
            ("idSubscription", idSubscription));

    /// <summary>False when the grant does not exist or is already revoked.</summary>
    public bool Revoke(Guid id)
        => _sql.Execute("UPDATE client_attach_grants SET revoked_at = @now WHERE id = @id AND revoked_at IS NULL",
            ("id", id), ("now", LicensingTokenClock.UtcNow)) == 1;

    /// <summary>
    /// Returns how many rows were revoked, which is 0 when none was active. Grants of other scopes
    /// on the same binding are left untouched.
    /// </summary>
    public int RevokeActiveSubscriptionGrantByHubBinding(Guid idHubBinding)
        => _sql.Execute(
            $"UPDATE client_attach_grants SET revoked_at = @now WHERE id_hub_binding = @idHubBinding AND grant_scope = 'subscription' AND {Active}",
            ("idHubBinding", idHubBinding), ("now", LicensingTokenClock.UtcNow));

    /// <summary>Counts one use, atomically, only while the grant has uses left (or no limit).</summary>
    public bool TryIncrementUseCount(Guid id)
        => _sql.Execute(
            "UPDATE client_attach_grants SET use_count = use_count + 1 WHERE id = @id AND (max_uses IS NULL OR use_count < max_uses)",
            ("id", id)) == 1;

    /// <summary>
    /// label, max_uses and revoked_at are read through the OrNull helpers, so a NULL becomes null
    /// instead of throwing.
    /// </summary>
    private static ClientAttachGrant Map(NpgsqlDataReader r) => new()
    {
        Id = r.Get<Guid>("id"),
        IdSubscription = r.Get<Guid>("id_subscription"),
        IdHubBinding = r.Get<Guid>("id_hub_binding"),
        GrantScope = r.Get<string>("grant_scope"),
        Label = r.GetStringOrNull("label"),
        MaxUses = r.GetOrNull<int>("max_uses"),
        UseCount = r.Get<int>("use_count"),
        ExpiresAt = r.Get<DateTime>("expires_at"),
        RevokedAt = r.GetOrNull<DateTime>("revoked_at"),
    };
}
