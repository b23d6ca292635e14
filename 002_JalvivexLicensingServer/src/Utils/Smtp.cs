/*
 * Builds a multipart plain-text and HTML message from SmtpOptions and an SmtpMessage, then
 * delivers it over one short-lived MailKit SMTP connection. SendAsync parses both addresses, picks
 * the TLS mode from EnableSsl and Port, connects, authenticates only when a user is set, sends,
 * disconnects, and only then writes one console line. Each call opens its own client, so no
 * connection state carries over between sends.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Utils.Smtp;

public sealed class SmtpOptions
{
    public string Host { get; init; } = string.Empty;
    /// <summary>
    /// With EnableSsl on, any port other than 465, this default included, gets STARTTLS rather than
    /// TLS from the first byte.
    /// </summary>
    public int Port { get; init; } = 587;
    public bool EnableSsl { get; init; }
    public string? User { get; init; }
    public string? Password { get; init; }
    public string From { get; init; } = string.Empty;

    /// <summary>Lines for the startup log; the password is never included.</summary>
    public IReadOnlyList<string> DescribeForOperatorLog() =>
    [
        $"SMTP host: {(string.IsNullOrEmpty(Host) ? "(not set)" : Host)}:{Port}",
        $"SMTP SSL: {(EnableSsl ? "on" : "off")}",
        $"SMTP user: {User ?? "(none)"}; password {(string.IsNullOrEmpty(Password) ? "not set" : "set")}",
        $"SMTP from: {(string.IsNullOrEmpty(From) ? "(not set)" : From)}",
    ];
}

public sealed class SmtpMessage
{
    public required string To { get; init; }
    public required string Subject { get; init; }
    public required string PlainTextBody { get; init; }
    public required string HtmlBody { get; init; }
}

/// <summary>Sends one multipart (plain text + HTML) message over SMTP with MailKit.</summary>
public static class SmtpSender
{
    public const int DefaultTimeoutSeconds = 30;

    /// <summary>
    /// Both addresses are parsed before any connection is opened, so a From or To that cannot be
    /// parsed throws without contacting the server.
    /// </summary>
    public static async Task SendAsync(
        SmtpOptions options,
        SmtpMessage message,
        string ehloName,
        string logPrefix,
        CancellationToken cancellationToken = default)
    {
        var mime = new MimeMessage();
        mime.From.Add(MailboxAddress.Parse(options.From));
        mime.To.Add(MailboxAddress.Parse(message.To));
        mime.Subject = message.Subject;
        mime.Body = new BodyBuilder { TextBody = message.PlainTextBody, HtmlBody = message.HtmlBody }.ToMessageBody();

        // Port 465 speaks TLS from the first byte; other ports upgrade with STARTTLS when SSL is on.
        var security = !options.EnableSsl
            ? SecureSocketOptions.None
            : options.Port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;

        // LocalDomain is the name announced in EHLO. MailKit's Timeout is in milliseconds, so 30 ×
        // 1000 gives 30000 ms.
        using var client = new SmtpClient { LocalDomain = ehloName, Timeout = DefaultTimeoutSeconds * 1000 };
        await client.ConnectAsync(options.Host, options.Port, security, cancellationToken);
        // A null or empty User skips AUTH entirely. When only Password is null, an empty string is
        // sent in its place.
        if (!string.IsNullOrEmpty(options.User))
            await client.AuthenticateAsync(options.User, options.Password ?? string.Empty, cancellationToken);
        await client.SendAsync(mime, cancellationToken);
        // Passing true sends QUIT before closing. Because the log line comes after this call, any
        // failure above leaves no "sent" line.
        await client.DisconnectAsync(true, cancellationToken);
        Console.WriteLine($"{logPrefix} Mail \"{message.Subject}\" sent via {options.Host}:{options.Port}");
    }
}
