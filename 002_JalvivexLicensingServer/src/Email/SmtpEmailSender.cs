/*
 * Adapts IEmailSender to the shared SmtpSender. Each send converts the stored licensing options
 * into new SmtpOptions and copies the message fields. It also tags the SMTP session with a fixed
 * EHLO name and log prefix.
 */
using Utils.Smtp;

namespace Jalvivex.Licensing.Server.Email;

/// <summary>Sends licensing email via the shared <see cref="Utils.Smtp.SmtpSender"/>.</summary>
public sealed class SmtpEmailSender : IEmailSender
{
    private const string LogPrefix = "[Licensing]";
    private const string EhloName = "jalvivex-licensing";

    private readonly LicensingSmtpOptions _options;

    public SmtpEmailSender(LicensingSmtpOptions options) => _options = options;

    /// <summary>
    /// A factory that follows the same requireAll rules as LicensingSmtpOptions.FromEnvironment.
    /// </summary>
    public static SmtpEmailSender FromEnvironment(bool requireAll) =>
        new(LicensingSmtpOptions.FromEnvironment(requireAll));

    /// <summary>
    /// Exposes the shared sender's default timeout instead of defining a separate one.
    /// </summary>
    internal static int SendTimeoutSeconds => SmtpSender.DefaultTimeoutSeconds;

    public Task SendAsync(EmailMessage message, CancellationToken cancellationToken = default) =>
        SmtpSender.SendAsync(
            _options.ToSmtpOptions(),
            new SmtpMessage
            {
                To = message.To,
                Subject = message.Subject,
                PlainTextBody = message.PlainTextBody,
                HtmlBody = message.HtmlBody,
            },
            ehloName: EhloName,
            logPrefix: LogPrefix,
            cancellationToken: cancellationToken);
}
