/*
 * Issues and checks HMAC-SHA256 session tokens for users and endpoints. LoginUser checks
 * credentials and returns a tilde-separated token of key:value pairs ending in a hash.
 * AuthenticateUser and AuthenticateEndpoint parse the Auth request header back into those pairs,
 * load the user or endpoint from the database, rebuild the payload and compare HMACs in fixed
 * time. Both token kinds share one HMAC key from LicensingKeyDerivation and one clock,
 * LicensingTokenClock, whose current time SetUtcNowForTests can fix.
 */
using System.Security.Cryptography;
using System.Text;
using DBMS;
using Microsoft.AspNetCore.Http;
using Models;
using Jalvivex.Licensing.Server.Host;
using static Jalvivex.Licensing.Server.LicensingService;
using static Models.ECDSA;
using Utils;

namespace Jalvivex.Licensing.Server;

public static class LicensingSessionApi
{
    /// <summary>
    /// Key names used inside token payloads and the Auth header; the HMAC covers these names, so
    /// renaming one stops tokens issued under the old name from verifying.
    /// </summary>
    private const string AuthKeyUserId = "userId";
    private const string AuthKeyEndpointId = "endpointId";
    private const string AuthKeyIpAddress = "ipAddress";
    private const string AuthKeyHash = "hash";
    private const string AuthKeyMachineId = "machineId";
    private const string AuthKeyExp = "exp";

    /// <summary>
    /// Forwards to the token clock so new expiries and expiry checks can run against a fixed time.
    /// </summary>
    internal static void SetUtcNowForTests(DateTime? utcNow)
        => LicensingTokenClock.SetUtcNowForTests(utcNow);

    public static LoginUserResponse LoginUser(LoginUserRequest request, HttpContext httpContext)
    {
        // A fresh random value (length argument 64) is passed to the password check and, on
        // success, returned base64-encoded as the response Signature.
        var randomPassword = PasswordGenerator.GenerateRandomPassword(64);
        // An unknown remote address becomes an empty string; a token bound to it fails
        // AuthenticateUser, which requires a non-empty ipAddress.
        var ipAddress = httpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
        var userId = LicensingProgram.DBAccess.User.ValidatePassword(request.Email, request.Password, ipAddress, 
            randomPassword);

        // No user id means the credentials were rejected, so the response carries no token.
        if (!userId.HasValue)
            return new LoginUserResponse
            {
                Success = false
            };

        var expUnix = CreateUserExpirationUnix();

        return new LoginUserResponse
        {
            Success = true,
            Token = CreateUserToken(userId.Value, ipAddress, expUnix),
            Signature = Convert.ToBase64String(Encoding.UTF8.GetBytes(randomPassword)),
            ExpiresAt = LicensingTokenClock.FromUnixSeconds(expUnix)
        };
    }

    /// <summary>Absolute UTC expiry (<see cref="LicensingTokenClock.UserSessionMinutes"/>).</summary>
    private static long CreateUserExpirationUnix()
        => LicensingTokenClock.ToUnixSeconds(LicensingTokenClock.UtcNow.AddMinutes(LicensingTokenClock.UserSessionMinutes));

    private static long CreateMachineExpirationUnix()
        => LicensingTokenClock.ToUnixSeconds(
            LicensingTokenClock.UtcNow.AddMinutes(LicensingTokenClock.MachineTokenMinutes));

    private static string CreateUserToken(Guid userId, string ipAddress, long expUnix)
    {
        var payload = $"{AuthKeyUserId}:{userId}~{AuthKeyIpAddress}:{ipAddress}~{AuthKeyExp}:{expUnix}";
        var signature = ComputeHmacBase64(payload);
        return $"{payload}~{AuthKeyHash}:{signature}";
    }

    /// <summary>
    /// Expiry is checked before any HMAC work; the hash is then accepted if it matches a payload
    /// built with userId or with the alternate key name gidUser.
    /// </summary>
    public static bool VerifyToken(string verifyHash, Guid userId, string ipAddress, long expUnix)
    {
        if (IsExpired(expUnix))
            return false;

        if (VerifyTokenCore(verifyHash, userId, ipAddress, expUnix, AuthKeyUserId))
            return true;

        return VerifyTokenCore(verifyHash, userId, ipAddress, expUnix, "gidUser");
    }

    private static bool VerifyTokenCore(string verifyHash, Guid userId, string ipAddress, long expUnix,
        string userIdKey)
    {
        var payload = $"{userIdKey}:{userId}~{AuthKeyIpAddress}:{ipAddress}~{AuthKeyExp}:{expUnix}";
        // Both sides are base64 HMAC strings, compared in fixed time so timing doesn't show where
        // they first differ.
        return SecureCompare.FixedTimeEqualsBase64(ComputeHmacBase64(payload), verifyHash);
    }

    public static UserAccessResponse ListUserAccess(Guid userId)
        => new()
        {
            UserAccesses = LicensingProgram.DBAccess.UserAccess.ListByUser(userId)
        };

    /// <summary>
    /// Machine login and refresh follow the same path through RefreshMachineSession.
    /// </summary>
    public static LoginMachineResponse LoginMachine(LoginMachineRequest request)
    {
        return RefreshMachineSession(request);
    }

    /// <summary>
    /// Always throws with status 410, directing callers to the attach endpoint.
    /// </summary>
    public static CreateEndpointCredentialResponse CreateEndpointCredentials(CreateEndpointCredentialRequest request)
    {
        throw new LicensingException(
            "Use POST /licensing/clients/attach with a license attach token or registration key.", 410);
    }

    /// <summary>
    /// Gives other code in the assembly access to CreateMachineToken.
    /// </summary>
    internal static string CreateMachineTokenPublic(Guid endpointId, string machineId, long expUnix)
        => CreateMachineToken(endpointId, machineId, expUnix);

    private static string CreateMachineToken(Guid endpointId, string machineId, long expUnix)
    {
        // The HMAC covers machineId but the returned token leaves it out; the verifier takes
        // machineId from the endpoint's stored record, so a token only matches the machine id
        // saved for that endpoint.
        var payload = $"{AuthKeyEndpointId}:{endpointId}~{AuthKeyMachineId}:{machineId}~{AuthKeyExp}:{expUnix}";
        var signature = ComputeHmacBase64(payload);
        return $"{AuthKeyEndpointId}:{endpointId}~{AuthKeyExp}:{expUnix}~{AuthKeyHash}:{signature}";
    }

    /// <summary>
    /// Expiry first, then the hash is tried with the current key names and, failing that, with
    /// gidEndpoint and machineID.
    /// </summary>
    public static bool VerifyMachineToken(string verifyHash, Guid endpointId, string machineId, long expUnix)
    {
        if (IsExpired(expUnix))
            return false;

        if (VerifyMachineTokenCore(verifyHash, endpointId, machineId, expUnix, AuthKeyEndpointId, AuthKeyMachineId))
            return true;

        return VerifyMachineTokenCore(verifyHash, endpointId, machineId, expUnix, "gidEndpoint", "machineID");
    }

    private static bool VerifyMachineTokenCore(string verifyHash, Guid endpointId, string machineId, long expUnix,
        string endpointKey, string machineKey)
    {
        var payload = $"{endpointKey}:{endpointId}~{machineKey}:{machineId}~{AuthKeyExp}:{expUnix}";
        return SecureCompare.FixedTimeEqualsBase64(ComputeHmacBase64(payload), verifyHash);
    }

    private static string ComputeHmacBase64(string payload)
    {
        var hash = HMACSHA256.HashData(LicensingKeyDerivation.TokenHmacKey, Encoding.UTF8.GetBytes(payload));
        return Convert.ToBase64String(hash);
    }

    private static bool IsExpired(long expUnix)
        => LicensingTokenClock.UtcNow >= LicensingTokenClock.FromUnixSeconds(expUnix);

    private static bool TryParseExp(string expValue, out long expUnix)
    {
        expUnix = 0;
        // Null or empty text fails, as does text such as 1.5 or a number outside long's range,
        // which long.TryParse rejects.
        return !string.IsNullOrEmpty(expValue) && long.TryParse(expValue, out expUnix);
    }

    public static Guid AuthenticateEndpoint(HttpContext httpContext, DBAccess db)
    {
        // Every failure in this method throws the same UnauthorizedAccessException, so callers
        // can't tell which check failed.
        if (httpContext.Request.Headers == null || httpContext.Request.Headers.Count == 0)
            throw new UnauthorizedAccessException();

        if (!httpContext.Request.Headers.ContainsKey("Auth"))
            throw new UnauthorizedAccessException();

        string? rawEndpoint = null, rawHash = null, rawExp = null;

        // Example header: endpointId:<guid>~exp:1700000000~hash:<base64>. Base64 uses neither '~'
        // nor ':', so the hash survives both splits.
        var credentials = httpContext.Request.Headers["Auth"].ToString().Split('~');
        foreach (var credential in credentials)
        {
            // A segment without a colon, including an empty header value, throws; a repeated key
            // keeps its last value.
            var pair = credential.Split(':', 2);
            if (pair.Length != 2)
                throw new UnauthorizedAccessException();

            switch (pair[0])
            {
                // gidEndpoint is accepted as another name for endpointId; any other key rejects
                // the whole header.
                case AuthKeyEndpointId or "gidEndpoint": rawEndpoint = pair[1]; break;
                case AuthKeyHash: rawHash = pair[1]; break;
                case AuthKeyExp: rawExp = pair[1]; break;
                default: throw new UnauthorizedAccessException();
            }
        }

        // rawExp may still be null here; TryParseExp treats that as a parse failure.
        if (string.IsNullOrEmpty(rawEndpoint) || string.IsNullOrEmpty(rawHash) || !TryParseExp(rawExp!, out var expUnix))
            throw new UnauthorizedAccessException();

        if (IsExpired(expUnix))
            throw new UnauthorizedAccessException();

        // A malformed id finds no endpoint, so it is rejected like an unknown one.
        var auth = Guid.TryParse(rawEndpoint, out var idEndpoint) ? db.Endpoint.GetAuthenticationData(idEndpoint) : null;
        if (auth is null)
            throw new UnauthorizedAccessException();

        // machineId comes from the stored record, not the header, mirroring how CreateMachineToken
        // omits it from the token.
        if (!VerifyMachineToken(rawHash, auth.Id, auth.MachineId, expUnix))
            throw new UnauthorizedAccessException();

        return auth.Id;
    }

    public static User AuthenticateUser(HttpContext httpContext, DBAccess db)
    {
        if (httpContext.Request.Headers == null || httpContext.Request.Headers.Count == 0)
            throw new UnauthorizedAccessException();

        if (!httpContext.Request.Headers.ContainsKey("Auth"))
            throw new UnauthorizedAccessException();

        string? rawUserId = null, rawIpAddress = null, rawHash = null, rawExp = null;

        // Same parsing rules as AuthenticateEndpoint: split on '~', each pair at its first colon,
        // and unknown keys or colonless segments throw.
        var credentials = httpContext.Request.Headers["Auth"].ToString().Split('~');
        foreach (var credential in credentials)
        {
            var pair = credential.Split(':', 2);
            if (pair.Length != 2)
                throw new UnauthorizedAccessException();

            switch (pair[0])
            {
                case AuthKeyUserId or "gidUser": rawUserId = pair[1]; break;
                case AuthKeyIpAddress: rawIpAddress = pair[1]; break;
                case AuthKeyHash: rawHash = pair[1]; break;
                case AuthKeyExp: rawExp = pair[1]; break;
                default: throw new UnauthorizedAccessException();
            }
        }

        if (string.IsNullOrEmpty(rawUserId) || string.IsNullOrEmpty(rawIpAddress) || 
            string.IsNullOrEmpty(rawHash) || !TryParseExp(rawExp!, out var expUnix))
            throw new UnauthorizedAccessException();

        if (IsExpired(expUnix))
            throw new UnauthorizedAccessException();

        // A token works only from the address it was issued to; when the connection has no remote
        // address, the comparison fails.
        if (rawIpAddress != httpContext.Connection.RemoteIpAddress?.ToString())
            throw new UnauthorizedAccessException();

        var user = Guid.TryParse(rawUserId, out var idUser) ? db.User.Get(idUser) : null;
        if (user is null)
            throw new UnauthorizedAccessException();

        // The hash is checked against the stored user's Id plus the header's IP and exp, so
        // changing any of these fields breaks the match.
        if (!VerifyToken(rawHash, user.Id, rawIpAddress, expUnix))
            throw new UnauthorizedAccessException();

        return user;
    }
}
