using Npgsql;

namespace DBMS;

/// <summary>PostgreSQL data access with explicit transactions and per-subscription advisory locks.</summary>
public class PostgreSQL : DBAccess
{
    /// <summary>
    /// Opens a transaction on a pooled connection and makes it current for this call context, so the
    /// repositories run on it until it is disposed. Dispose without <see cref="PostgreSQLTransaction.Commit"/>
    /// rolls back.
    /// </summary>
    public PostgreSQLTransaction BeginTransaction()
    {
        var connection = DataSource.OpenConnection();
        try
        {
            var transaction = new PostgreSQLTransaction(this, connection, connection.BeginTransaction(), CurrentTransaction);
            CurrentTransaction = transaction;
            return transaction;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Takes <c>pg_advisory_xact_lock</c> on a key derived from the subscription id; the lock is held
    /// until the current transaction ends.
    /// </summary>
    public void AcquireSubscriptionAdvisoryLock(Guid idSubscription)
    {
        var transaction = CurrentTransaction
                          ?? throw new InvalidOperationException("An advisory lock needs an open transaction.");
        var bytes = idSubscription.ToByteArray();
        var key = BitConverter.ToInt64(bytes, 0) ^ BitConverter.ToInt64(bytes, 8);

        using var command = new NpgsqlCommand("SELECT pg_advisory_xact_lock(@key)", transaction.Connection, transaction.Transaction);
        command.Parameters.AddWithValue("key", key);
        command.ExecuteNonQuery();
    }
}

/// <summary>A transaction scope from <see cref="PostgreSQL.BeginTransaction"/>.</summary>
public sealed class PostgreSQLTransaction : IDisposable
{
    private readonly DBAccess _owner;
    private readonly PostgreSQLTransaction? _previous;
    private bool _disposed;

    internal PostgreSQLTransaction(DBAccess owner, NpgsqlConnection connection, NpgsqlTransaction transaction,
        PostgreSQLTransaction? previous)
    {
        _owner = owner;
        Connection = connection;
        Transaction = transaction;
        _previous = previous;
    }

    internal NpgsqlConnection Connection { get; }
    internal NpgsqlTransaction Transaction { get; }

    public void Commit() => Transaction.Commit();

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        try
        {
            Transaction.Dispose();
            Connection.Dispose();
        }
        finally
        {
            if (ReferenceEquals(_owner.CurrentTransaction, this))
                _owner.CurrentTransaction = _previous;
        }
    }
}
