/*
 * Reads SMTP and portal settings from LICENSING_* environment variables into an immutable options
 * object and converts it to the shared SmtpOptions. FromEnvironment gathers the raw values and can
 * require that host, sender and portal URL are present. It then resolves port and SSL and trims
 * the strings. RequireForHost enforces those three values unless the host runs in testing mode.
 */
using Utils.Smtp;

namespace Jalvivex.Licensing.Server.Email;

/// <summary>License server environment → <see cref="Utils.Smtp.SmtpOptions"/> mapping (Secrets.env / deployment).</summary>
public sealed class LicensingSmtpOptions
{
    public const string HostEnv = "LICENSING_SMTP_HOST";
    public const string PortEnv = "LICENSING_SMTP_PORT";
    public const string UserEnv = "LICENSING_SMTP_USER";
    public const string PasswordEnv = "LICENSING_SMTP_PASSWORD";
    public const string FromEnv = "LICENSING_SMTP_FROM";
    public const string PublicBaseUrlEnv = "LICENSING_PUBLIC_BASE_URL";
    public const string EnableSslEnv = "LICENSING_SMTP_ENABLE_SSL";

    public string Host { get; init; } = string.Empty;
    /// <summary>
    /// These defaults matter only for instances built directly, because FromEnvironment sets every
    /// property.
    /// </summary>
    public int Port { get; init; } = 587;
    public bool EnableSsl { get; init; }
    public string? User { get; init; }
    public string? Password { get; init; }
    public string From { get; init; } = string.Empty;
    public string PublicBaseUrl { get; init; } = string.Empty;

    /// <summary>
    /// Copies every field except PublicBaseUrl, which SmtpOptions does not carry.
    /// </summary>
    public SmtpOptions ToSmtpOptions() => new()
    {
        Host = Host,
        Port = Port,
        EnableSsl = EnableSsl,
        User = User,
        Password = Password,
        From = From,
    };

    public IReadOnlyList<string> DescribeForOperatorLog()
    {
        // Starts from the shared SmtpOptions description and adds the portal URL line only when a
        // URL is set.
        var lines = new List<string>(ToSmtpOptions().DescribeForOperatorLog());
        if (!string.IsNullOrEmpty(PublicBaseUrl))
            lines.Add($"Portal base URL: {PublicBaseUrl}");
        return lines;
    }

    public static LicensingSmtpOptions RequireForHost() =>
        FromEnvironment(requireAll: !Jalvivex.Licensing.Server.Host.LicensingHostEnvironment.IsTesting);

    public static LicensingSmtpOptions FromEnvironment(bool requireAll)
    {
        var host = Environment.GetEnvironmentVariable(HostEnv);
        var from = Environment.GetEnvironmentVariable(FromEnv);
        var baseUrl = Environment.GetEnvironmentVariable(PublicBaseUrlEnv);

        // Only host, sender and portal URL are checked. User and password may be absent, and when
        // requireAll is false an empty host or sender becomes an empty string.
        if (requireAll)
        {
            if (string.IsNullOrWhiteSpace(host))
                throw new InvalidOperationException(
                    $"{HostEnv} is required for password recovery email.");
            if (string.IsNullOrWhiteSpace(from))
                throw new InvalidOperationException(
                    $"{FromEnv} is required for password recovery email.");
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new InvalidOperationException(
                    $"{PublicBaseUrlEnv} is required for password recovery email.");
        }

        // The port is validated even when requireAll is false, so a malformed LICENSING_SMTP_PORT
        // fails every caller.
        var port = ResolvePortFromEnvironment();
        // Trailing slashes are stripped from the portal URL, so a value ending in "/" or "//"
        // loses them and callers can append paths directly.
        return new LicensingSmtpOptions
        {
            Host = host?.Trim() ?? string.Empty,
            Port = port,
            EnableSsl = ResolveEnableSsl(port),
            User = NullIfWhiteSpace(Environment.GetEnvironmentVariable(UserEnv)),
            Password = NullIfWhiteSpace(Environment.GetEnvironmentVariable(PasswordEnv)),
            From = from?.Trim() ?? string.Empty,
            PublicBaseUrl = (baseUrl ?? string.Empty).Trim().TrimEnd('/'),
        };
    }

    /// <summary>Resolves SMTP port: <c>LICENSING_SMTP_PORT</c> → effective default <c>587</c>.</summary>
    internal static int ResolvePortFromEnvironment()
    {
        var raw = Environment.GetEnvironmentVariable(PortEnv);

        if (string.IsNullOrWhiteSpace(raw))
            return 587;

        var trimmed = raw.Trim();
        // Surrounding whitespace is ignored; any value that is not an integer in 1..65535, such as
        // "0" or "70000", throws with the raw value quoted.
        if (!int.TryParse(trimmed, out var port) || port is < 1 or > 65535)
            throw new InvalidOperationException(
                $"{PortEnv} must be a TCP port between 1 and 65535; got '{raw}'.");

        return port;
    }

    private static bool ResolveEnableSsl(int port)
    {
        var raw = Environment.GetEnvironmentVariable(EnableSslEnv);
        // An explicit "true" or "false", in any letter case, takes priority; an unset or
        // unparseable value falls back to the port rule.
        if (bool.TryParse(raw, out var explicitSsl))
            return explicitSsl;

        // For example, port 587 or 465 turns SSL on by default, while port 25 leaves it off.
        return port is 465 or 587;
    }

    private static string? NullIfWhiteSpace(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
