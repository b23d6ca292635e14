using Models;
using Npgsql;

namespace DBMS;

/// <summary>Users (table <c>users</c>); passwords are pgcrypto bcrypt hashes.</summary>
public class UserRepository
{
    private readonly SqlRunner _sql;

    internal UserRepository(SqlRunner sql) => _sql = sql;

    /// <summary>
    /// Checks the password of the user with this email (any case). On success stores the login's IP
    /// address and session signature on the user and returns its id; otherwise null.
    /// </summary>
    public Guid? ValidatePassword(string email, string password, string ipAddress, string sessionSignature)
        => _sql.Scalar(
            """
            UPDATE users SET last_login_ip = @ip, session_signature = @signature
            WHERE lower(email) = lower(@email)
              AND password_hash IS NOT NULL
              AND crypt(@password, password_hash) = password_hash
            RETURNING id
            """,
            ("email", email), ("password", password), ("ip", ipAddress), ("signature", sessionSignature)) as Guid?;

    public User? Get(Guid id)
        => _sql.Single("SELECT id, email FROM users WHERE id = @id", Map, ("id", id));

    public User? FindByEmail(string email)
        => _sql.Single("SELECT id, email FROM users WHERE lower(email) = lower(@email)", Map, ("email", email));

    /// <summary>Returns the user's recovery secret, storing a new random 20-byte one when there is none.</summary>
    public byte[] GetOrCreateRecoverySecret(Guid idUser)
        => _sql.Scalar(
               """
               UPDATE users SET recovery_secret = coalesce(recovery_secret, gen_random_bytes(20))
               WHERE id = @id
               RETURNING recovery_secret
               """,
               ("id", idUser)) as byte[]
           ?? throw new InvalidOperationException("User not found.");

    public bool SetPassword(Guid idUser, string newPassword)
        => _sql.Execute(
            "UPDATE users SET password_hash = crypt(@password, gen_salt('bf')) WHERE id = @id",
            ("id", idUser), ("password", newPassword)) == 1;

    private static User Map(NpgsqlDataReader r) => new()
    {
        Id = r.Get<Guid>("id"),
        Email = r.Get<string>("email"),
    };
}

/// <summary>Which user may act on which subscription (table <c>user_access</c>).</summary>
public class UserAccessRepository
{
    private readonly SqlRunner _sql;

    internal UserAccessRepository(SqlRunner sql) => _sql = sql;

    public List<UserAccess> ListByUser(Guid idUser)
        => _sql.Query(
            """
            SELECT id_user, id_subscription, access_level FROM user_access
            WHERE id_user = @idUser ORDER BY id_subscription
            """,
            r => new UserAccess
            {
                IdUser = r.Get<Guid>("id_user"),
                IdSubscription = r.Get<Guid>("id_subscription"),
                AccessLevel = r.Get<int>("access_level"),
            },
            ("idUser", idUser));

    /// <summary>Throws <see cref="InvalidOperationException"/> when the user has no access row for the subscription.</summary>
    public int GetAccessLevel(Guid idUser, Guid idSubscription)
        => _sql.Scalar(
               "SELECT access_level FROM user_access WHERE id_user = @idUser AND id_subscription = @idSubscription",
               ("idUser", idUser), ("idSubscription", idSubscription)) as int?
           ?? throw new InvalidOperationException("The user has no access to this subscription.");
}
