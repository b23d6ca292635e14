/*
 * Writes and lists the licensing audit trail, and counts attach attempts per client IP and minute
 * window. Audit entries are only inserted and listed here, and no method here updates them. Add
 * fills a missing id and timestamp on the entry object it was given, so the caller sees the stored
 * values. The attempt counter is a single upsert statement, so concurrent attempts from one IP are
 * counted one after another. The window number comes from the caller, and no rows are removed
 * here.
 */
using Jalvivex.Licensing.Server.Host;
using Models;

namespace DBMS;

/// <summary>Audit trail of licensing operations (table <c>licensing_audit</c>).</summary>
public class LicensingAuditRepository
{
    private readonly SqlRunner _sql;

    internal LicensingAuditRepository(SqlRunner sql) => _sql = sql;

    /// <summary>The newest <paramref name="limit"/> entries of the subscription, newest first.</summary>
    public List<LicensingAuditEntry> ListBySubscription(Guid idSubscription, int limit)
        => _sql.Query(
            """
            SELECT id, id_subscription, operation, outcome, reason, id_hub_binding, id_endpoint, id_user,
                   correlation_id, client_ip_address, detail_json, created_at
            FROM licensing_audit WHERE id_subscription = @idSubscription
            ORDER BY created_at DESC, seq DESC LIMIT @limit
            """,
            r => new LicensingAuditEntry
            {
                Id = r.Get<Guid>("id"),
                IdSubscription = r.Get<Guid>("id_subscription"),
                Operation = r.Get<string>("operation"),
                Outcome = r.Get<string>("outcome"),
                Reason = r.GetStringOrNull("reason"),
                IdHubBinding = r.GetOrNull<Guid>("id_hub_binding"),
                IdEndpoint = r.GetOrNull<Guid>("id_endpoint"),
                IdUser = r.GetOrNull<Guid>("id_user"),
                CorrelationId = r.GetStringOrNull("correlation_id"),
                ClientIpAddress = r.GetStringOrNull("client_ip_address"),
                DetailJson = r.GetStringOrNull("detail_json"),
                CreatedAt = r.Get<DateTime>("created_at"),
            },
            ("idSubscription", idSubscription), ("limit", limit));

    /// <summary>Writes the entry; an empty Id or CreatedAt is filled in (new id, clock's now) first.</summary>
    public void Add(LicensingAuditEntry entry)
    {
        // Only Guid.Empty is replaced. A caller-supplied id is kept, and a duplicate id fails on
        // the primary key.
        if (entry.Id == Guid.Empty)
            entry.Id = Guid.NewGuid();
        // default(DateTime) marks an unset time. Any other value is stored as given, after
        // SqlRunner converts it to UTC.
        if (entry.CreatedAt == default)
            entry.CreatedAt = LicensingTokenClock.UtcNow;

        // SqlRunner sends null references and null nullable values as DBNull, so the optional
        // fields may stay null.
        _sql.Execute(
            """
            INSERT INTO licensing_audit (id, id_subscription, operation, outcome, reason, id_hub_binding, id_endpoint,
                                         id_user, correlation_id, client_ip_address, detail_json, created_at)
            VALUES (@id, @idSubscription, @operation, @outcome, @reason, @idHubBinding, @idEndpoint,
                    @idUser, @correlationId, @clientIpAddress, @detailJson, @createdAt)
            """,
            ("id", entry.Id), ("idSubscription", entry.IdSubscription), ("operation", entry.Operation),
            ("outcome", entry.Outcome), ("reason", entry.Reason), ("idHubBinding", entry.IdHubBinding),
            ("idEndpoint", entry.IdEndpoint), ("idUser", entry.IdUser), ("correlationId", entry.CorrelationId),
            ("clientIpAddress", entry.ClientIpAddress), ("detailJson", entry.DetailJson), ("createdAt", entry.CreatedAt));
    }
}

/// <summary>Attach attempts per client IP and one-minute window (table <c>licensing_attach_rate_limits</c>).</summary>
public class LicensingAttachRateLimitRepository
{
    private readonly SqlRunner _sql;

    internal LicensingAttachRateLimitRepository(SqlRunner sql) => _sql = sql;

    /// <summary>Counts one attempt for the IP in the window and returns the window's attempts so far.</summary>
    public int RecordAttemptAndGetCount(string clientIp, long window)
        => Convert.ToInt32(_sql.Scalar(
            """
            INSERT INTO licensing_attach_rate_limits AS l (client_ip, window_minute, attempts)
            VALUES (@clientIp, @window, 1)
            ON CONFLICT (client_ip, window_minute) DO UPDATE SET attempts = l.attempts + 1
            RETURNING attempts
            """,
            ("clientIp", clientIp), ("window", window)));
}
