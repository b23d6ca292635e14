/*
 * Holds the Npgsql data source and the current transaction for each call context, and builds every
 * repository over one shared SqlRunner. SqlRunner decides, statement by statement, which
 * connection to use. OpenConnection must run before any repository call, because DataSource throws
 * until a pool exists. When CurrentTransaction is set, a statement runs on that transaction's
 * connection; otherwise it opens a pooled connection for that one statement and disposes it
 * afterwards. Arguments are normalized on the way in (null to DBNull, DateTime to UTC), and
 * ReaderExtensions reads columns back.
 */
using Npgsql;

namespace DBMS;

/// <summary>
/// Licensing data access: one repository per table over a pooled <see cref="NpgsqlDataSource"/>.
/// Calls made while a <see cref="PostgreSQL.BeginTransaction"/> scope is open on the same logical
/// call context run on that transaction's connection; all other calls use a pooled connection each.
/// </summary>
public class DBAccess
{
    /// <summary>
    /// Serializes OpenConnection, so two callers on this instance cannot swap the pool or run
    /// schema creation at the same time.
    /// </summary>
    private readonly object _openLock = new();
    /// <summary>
    /// AsyncLocal keeps the current transaction per logical call context. Concurrent requests
    /// sharing one DBAccess do not see each other's transaction, and the value flows into awaited
    /// continuations.
    /// </summary>
    private readonly AsyncLocal<PostgreSQLTransaction?> _currentTransaction = new();
    /// <summary>
    /// Null until OpenConnection runs; replaced when a different connection string is given.
    /// </summary>
    private NpgsqlDataSource? _dataSource;
    private string? _connectionString;

    public DBAccess()
    {
        // One runner is shared by all repositories, so all of them follow the same current
        // transaction.
        var sql = new SqlRunner(this);
        User = new UserRepository(sql);
        UserAccess = new UserAccessRepository(sql);
        Product = new ProductRepository(sql);
        Subscription = new SubscriptionRepository(sql);
        ProductHubLicensePolicy = new ProductHubLicensePolicyRepository(sql);
        ProductCustomLicenseField = new ProductCustomLicenseFieldRepository(sql);
        HubBinding = new HubBindingRepository(sql);
        ClientAttachGrant = new ClientAttachGrantRepository(sql);
        Endpoint = new EndpointRepository(sql);
        LicensingAudit = new LicensingAuditRepository(sql);
        LicensingAttachRateLimit = new LicensingAttachRateLimitRepository(sql);
    }

    public UserRepository User { get; }
    public UserAccessRepository UserAccess { get; }
    public ProductRepository Product { get; }
    public SubscriptionRepository Subscription { get; }
    public ProductHubLicensePolicyRepository ProductHubLicensePolicy { get; }
    public ProductCustomLicenseFieldRepository ProductCustomLicenseField { get; }
    public HubBindingRepository HubBinding { get; }
    public ClientAttachGrantRepository ClientAttachGrant { get; }
    public EndpointRepository Endpoint { get; }
    public LicensingAuditRepository LicensingAudit { get; }
    public LicensingAttachRateLimitRepository LicensingAttachRateLimit { get; }

    /// <summary>
    /// Stores the connection string (a new one replaces the pool) and creates the schema when missing.
    /// </summary>
    public virtual void OpenConnection(string connectionString)
    {
        lock (_openLock)
        {
            // Reopening with the same string keeps the existing pool and only reruns the schema
            // script.
            if (_dataSource is null || _connectionString != connectionString)
            {
                // The new pool is stored before the old one is disposed, so callers reading
                // DataSource after the assignment get the new pool.
                var previous = _dataSource;
                _dataSource = NpgsqlDataSource.Create(connectionString);
                _connectionString = connectionString;
                previous?.Dispose();
            }

            // Schema creation uses its own connection and transaction, separate from any
            // CurrentTransaction.
            using var connection = _dataSource.OpenConnection();
            using var transaction = connection.BeginTransaction();
            // The transaction-scoped advisory lock makes concurrent server processes run the
            // schema script one at a time. PostgreSQL releases it at commit or rollback.
            using (var lockCommand = new NpgsqlCommand("SELECT pg_advisory_xact_lock(@key)", connection, transaction))
            {
                lockCommand.Parameters.AddWithValue("key", Schema.CreationLockKey);
                lockCommand.ExecuteNonQuery();
            }

            using (var schemaCommand = new NpgsqlCommand(Schema.Sql, connection, transaction))
                schemaCommand.ExecuteNonQuery();
            // If the script throws, the transaction is disposed without commit and rolled back.
            // The exception then leaves OpenConnection with the new pool still stored.
            transaction.Commit();
        }
    }

    private protected NpgsqlDataSource DataSource =>
        _dataSource ?? throw new InvalidOperationException("The database is not open; call OpenConnection first.");

    /// <summary>
    /// Set by PostgreSQL.BeginTransaction and restored by PostgreSQLTransaction.Dispose. SqlRunner
    /// reads it before each statement.
    /// </summary>
    internal PostgreSQLTransaction? CurrentTransaction
    {
        get => _currentTransaction.Value;
        set => _currentTransaction.Value = value;
    }

    internal NpgsqlConnection OpenPooledConnection() => DataSource.OpenConnection();
}

/// <summary>
/// Runs one parameterized statement on the current transaction's connection, or on a pooled one.
/// DateTime arguments are sent as UTC timestamptz and null arguments as DBNull.
/// </summary>
internal sealed class SqlRunner(DBAccess db)
{
    public int Execute(string sql, params (string Name, object? Value)[] args)
        => Run(sql, args, command => command.ExecuteNonQuery());

    public object? Scalar(string sql, params (string Name, object? Value)[] args)
        => Run(sql, args, command =>
        {
            var value = command.ExecuteScalar();
            // A NULL result and an empty result both come back as null: ExecuteScalar gives DBNull
            // for the first and null for the second.
            return value is DBNull ? null : value;
        });

    public List<T> Query<T>(string sql, Func<NpgsqlDataReader, T> map, params (string Name, object? Value)[] args)
        => Run(sql, args, command =>
        {
            // The whole result is buffered into a list before the reader (and, in the pooled case,
            // the connection) is disposed, so the rows stay usable after Run returns.
            using var reader = command.ExecuteReader();
            var rows = new List<T>();
            while (reader.Read())
                rows.Add(map(reader));
            return rows;
        });

    /// <summary>
    /// Takes the first mapped row; any further rows are still read and mapped, then dropped.
    /// Queries that can match several rows therefore add their own ORDER BY and LIMIT.
    /// </summary>
    public T? Single<T>(string sql, Func<NpgsqlDataReader, T> map, params (string Name, object? Value)[] args)
        where T : class
        => Query(sql, map, args).FirstOrDefault();

    private T Run<T>(string sql, (string Name, object? Value)[] args, Func<NpgsqlCommand, T> work)
    {
        // Read once per statement, so a transaction begun or ended between two statements takes
        // effect on the next one.
        var transaction = db.CurrentTransaction;
        if (transaction is not null)
        {
            using var command = new NpgsqlCommand(sql, transaction.Connection, transaction.Transaction);
            AddParameters(command, args);
            return work(command);
        }

        // Each statement outside a transaction gets its own connection, so consecutive calls made
        // outside a transaction are not atomic together.
        using var connection = db.OpenPooledConnection();
        using var pooledCommand = new NpgsqlCommand(sql, connection);
        AddParameters(pooledCommand, args);
        return work(pooledCommand);
    }

    private static void AddParameters(NpgsqlCommand command, (string Name, object? Value)[] args)
    {
        // A null value of any type, including a null int? or Guid?, becomes DBNull. Every DateTime
        // is normalized first, since Npgsql infers timestamptz from a DateTime of Kind Utc.
        foreach (var (name, value) in args)
            command.Parameters.AddWithValue(name, value is DateTime dateTime ? ToUtc(dateTime) : value ?? DBNull.Value);
    }

    /// <summary>
    /// Unspecified values are taken as already UTC: 10:00 Unspecified is sent as 10:00 UTC without
    /// shifting. A Local value is shifted by the machine's offset.
    /// </summary>
    private static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };
}

/// <summary>Typed column reads for nullable columns.</summary>
internal static class ReaderExtensions
{
    /// <summary>
    /// The as cast turns DBNull, or any non-string value, into null.
    /// </summary>
    public static string? GetStringOrNull(this NpgsqlDataReader reader, string column)
        => reader[column] as string;

    /// <summary>
    /// DBNull fails the type test and yields null. A value of another CLR type also yields null
    /// instead of throwing.
    /// </summary>
    public static T? GetOrNull<T>(this NpgsqlDataReader reader, string column) where T : struct
        => reader[column] is T value ? value : null;

    /// <summary>
    /// For non-nullable columns only, since GetFieldValue throws when the column is NULL.
    /// </summary>
    public static T Get<T>(this NpgsqlDataReader reader, string column)
        => reader.GetFieldValue<T>(reader.GetOrdinal(column));
}
