/*
 * Host-wide settings read from environment variables and kept in static state. The environment
 * name decides whether production rules apply. The master secret is checked and fed through HKDF
 * into two keys. Initialize must run before either key getter is read, or the getter throws. The
 * token clock lets tests pin the time. The request context carries the correlation id and client
 * IP through one request's async flow, so audit code can read them without the HttpContext.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace Jalvivex.Licensing.Server.Host;

public static class LicensingHostEnvironment
{
    /// <summary>
    /// ASPNETCORE_ENVIRONMENT wins over DOTNET_ENVIRONMENT; with neither set, the host counts as
    /// Production.
    /// </summary>
    public static string EnvironmentName =>
        Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
        ?? Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
        ?? Environments.Production;

    /// <summary>ASPNETCORE_ENVIRONMENT=Testing: mail is captured by FakeEmailSender.</summary>
    public static bool IsTesting => string.Equals(EnvironmentName, "Testing", StringComparison.OrdinalIgnoreCase);
}

/// <summary>LICENSING_MASTER_SECRET, from which every server key is derived.</summary>
public static class MasterSecretConfiguration
{
    public const string MasterSecretEnv = "LICENSING_MASTER_SECRET";
    private const int MinimumProductionLength = 32;

    public static bool IsProduction() =>
        string.Equals(LicensingHostEnvironment.EnvironmentName, Environments.Production, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Missing, empty or whitespace values throw; only in production are secrets shorter than 32
    /// characters refused as well.
    /// </summary>
    public static string Require(bool isProduction)
    {
        var secret = Environment.GetEnvironmentVariable(MasterSecretEnv);
        if (string.IsNullOrWhiteSpace(secret))
            throw new InvalidOperationException($"{MasterSecretEnv} is required.");
        if (isProduction && secret.Length < MinimumProductionLength)
            throw new InvalidOperationException(
                $"{MasterSecretEnv} must be at least {MinimumProductionLength} characters in production.");
        return secret;
    }
}

/// <summary>Keys derived from the master secret with HKDF-SHA256, one per purpose.</summary>
public static class LicensingKeyDerivation
{
    private static byte[]? _tokenHmacKey;
    private static byte[]? _licenseAssertionKey;

    public static byte[] TokenHmacKey =>
        _tokenHmacKey ?? throw new InvalidOperationException("Licensing keys were not initialized.");

    public static byte[] LicenseAssertionKey =>
        _licenseAssertionKey ?? throw new InvalidOperationException("Licensing keys were not initialized.");

    public static void Initialize(IHostEnvironment environment)
    {
        // The production flag comes from the host environment passed in, not from IsProduction
        // above.
        var master = Encoding.UTF8.GetBytes(MasterSecretConfiguration.Require(environment.IsProduction()));
        _tokenHmacKey = Derive(master, "jalvivex-licensing/token-hmac/v1");
        _licenseAssertionKey = Derive(master, "jalvivex-licensing/license-assertion/v1");
    }

    /// <summary>
    /// No salt is passed; the purpose string is the HKDF info, so the two keys differ and renaming
    /// a purpose changes its key.
    /// </summary>
    private static byte[] Derive(byte[] master, string purpose) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, master, 32, info: Encoding.UTF8.GetBytes(purpose));
}

/// <summary>Server clock for tokens and licence windows; tests may pin it.</summary>
public static class LicensingTokenClock
{
    public const int UserSessionMinutes = 60;
    public const int MachineTokenMinutes = 60;

    private static DateTime? _utcNowForTests;

    /// <summary>
    /// The pinned value is static, so it applies to the whole process until SetUtcNowForTests(null)
    /// restores the real clock.
    /// </summary>
    public static DateTime UtcNow => _utcNowForTests ?? DateTime.UtcNow;

    public static void SetUtcNowForTests(DateTime? utcNow) => _utcNowForTests = utcNow;

    public static long ToUnixSeconds(DateTime utc) => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeSeconds();

    public static DateTime FromUnixSeconds(long unixSeconds) => DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime;
}

/// <summary>Correlation id and client IP of the request being served, for audit rows.</summary>
public static class LicensingRequestContext
{
    /// <summary>
    /// AsyncLocal keeps the pair per async flow, so concurrent requests do not see each other's
    /// values.
    /// </summary>
    private static readonly AsyncLocal<(string? CorrelationId, string? ClientIp)> Current = new();

    public static string? CorrelationId => Current.Value.CorrelationId;

    public static string? ClientIp => Current.Value.ClientIp;

    public static void ApplyFromHttpContext(HttpContext httpContext)
    {
        var correlationId = httpContext.Request.Headers["X-Correlation-Id"].FirstOrDefault();
        // A blank or missing X-Correlation-Id header falls back to the request's TraceIdentifier.
        Current.Value = (string.IsNullOrWhiteSpace(correlationId) ? httpContext.TraceIdentifier : correlationId,
            ResolveClientIp(httpContext));
    }

    /// <summary>The peer address; behind a proxy the forwarded-headers middleware has already set it.</summary>
    public static string? ResolveClientIp(HttpContext httpContext) =>
        httpContext.Connection.RemoteIpAddress?.ToString();
}
