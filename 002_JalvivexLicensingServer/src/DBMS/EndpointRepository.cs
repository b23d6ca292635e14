/*
 * Records attached machines and soft-deletes them by setting deleted_at. Every read here filters
 * on deleted_at IS NULL, and retired rows stay in the table. Re-attaching a machine retires its
 * previous active row first, which keeps the partial unique index on active machine_id satisfied.
 * Counts and listings consider only rows of kind 'client', while Get and FindActiveByMachineId
 * return rows of any kind.
 */
using Jalvivex.Licensing.Server.Host;
using Npgsql;
using Endpoint = Models.Endpoint;

namespace DBMS;

/// <summary>
/// Attached machines (table <c>endpoints</c>). Rows are soft-deleted; at most one active row per machine id.
/// </summary>
public class EndpointRepository
{
    /// <summary>
    /// kind, version and deleted_at are not selected, so Map cannot read them.
    /// </summary>
    private const string Columns =
        "SELECT id, id_subscription, machine_id, signature, id_hub_binding, created_at FROM endpoints";

    private readonly SqlRunner _sql;

    internal EndpointRepository(SqlRunner sql) => _sql = sql;

    /// <summary>
    /// Retires any active row of the same machine id, then inserts the new row (one implicit transaction
    /// when no transaction is open); returns the new id.
    /// </summary>
    public Guid AddClient(Guid idSubscription, string machineId, string signature, Guid idHubBinding, string kind,
        string version)
    {
        var id = Guid.NewGuid();
        // The UPDATE must run first: with the old row still active, the INSERT would violate
        // ux_endpoints_active_machine. Because retiring matches on machine id alone, a machine
        // attached under another subscription is detached from it as well.
        _sql.Execute(
            """
            UPDATE endpoints SET deleted_at = @now WHERE machine_id = @machineId AND deleted_at IS NULL;
            INSERT INTO endpoints (id, id_subscription, machine_id, signature, id_hub_binding, kind, version, created_at)
            VALUES (@id, @idSubscription, @machineId, @signature, @idHubBinding, @kind, @version, @now);
            """,
            ("id", id), ("idSubscription", idSubscription), ("machineId", machineId), ("signature", signature),
            ("idHubBinding", idHubBinding), ("kind", kind), ("version", version), ("now", LicensingTokenClock.UtcNow));
        return id;
    }

    public Endpoint? Get(Guid id)
        => _sql.Single($"{Columns} WHERE id = @id AND deleted_at IS NULL", Map, ("id", id));

    /// <summary>The active endpoint's stored id and machine id, for token verification.</summary>
    public Endpoint? GetAuthenticationData(Guid id) => Get(id);

    public Endpoint? FindActiveByMachineId(string machineId)
        => _sql.Single($"{Columns} WHERE machine_id = @machineId AND deleted_at IS NULL", Map, ("machineId", machineId));

    /// <summary>
    /// count(*) comes back as a 64-bit integer, which Convert.ToInt32 narrows.
    /// </summary>
    public int CountActiveClientsBySubscription(Guid idSubscription)
        => Convert.ToInt32(_sql.Scalar(
            "SELECT count(*) FROM endpoints WHERE id_subscription = @idSubscription AND kind = 'client' AND deleted_at IS NULL",
            ("idSubscription", idSubscription)));

    public int CountActiveClientsByHubBinding(Guid idHubBinding)
        => Convert.ToInt32(_sql.Scalar(
            "SELECT count(*) FROM endpoints WHERE id_hub_binding = @idHubBinding AND kind = 'client' AND deleted_at IS NULL",
            ("idHubBinding", idHubBinding)));

    /// <summary>
    /// Oldest first, with seq ordering rows that share a created_at.
    /// </summary>
    public List<Endpoint> ListClientsBySubscription(Guid idSubscription)
        => _sql.Query(
            $"{Columns} WHERE id_subscription = @idSubscription AND kind = 'client' AND deleted_at IS NULL ORDER BY created_at, seq",
            Map, ("idSubscription", idSubscription));

    /// <summary>Soft-deletes an active endpoint; false when none was active.</summary>
    public bool Delete(Guid id)
        => _sql.Execute("UPDATE endpoints SET deleted_at = @now WHERE id = @id AND deleted_at IS NULL",
            ("id", id), ("now", LicensingTokenClock.UtcNow)) == 1;

    /// <summary>
    /// Returns the number of endpoints retired. Endpoints of other kinds on the binding stay
    /// active.
    /// </summary>
    public int SoftDeleteClientsByHubBinding(Guid idHubBinding)
        => _sql.Execute(
            "UPDATE endpoints SET deleted_at = @now WHERE id_hub_binding = @idHubBinding AND kind = 'client' AND deleted_at IS NULL",
            ("idHubBinding", idHubBinding), ("now", LicensingTokenClock.UtcNow));

    /// <summary>
    /// id_hub_binding is nullable in the schema, so it is read with GetOrNull.
    /// </summary>
    private static Endpoint Map(NpgsqlDataReader r) => new()
    {
        Id = r.Get<Guid>("id"),
        IdSubscription = r.Get<Guid>("id_subscription"),
        MachineId = r.Get<string>("machine_id"),
        Signature = r.Get<string>("signature"),
        IdHubBinding = r.GetOrNull<Guid>("id_hub_binding"),
        CreatedAt = r.Get<DateTime>("created_at"),
    };
}
