/*
 * Holds the process-wide email sender, chosen once when the type is first used: a capturing fake
 * under testing, otherwise SMTP built from the options loaded at startup.
 */
using Jalvivex.Licensing.Server.Host;

namespace Jalvivex.Licensing.Server.Email;

/// <summary>Licensing server email delivery (integration tests swap <see cref="Sender"/>).</summary>
internal static class LicensingEmail
{
    internal static IEmailSender Sender { get; set; } = CreateDefaultSender();

    internal static void UseSender(IEmailSender sender) => Sender = sender;

    private static IEmailSender CreateDefaultSender()
    {
        if (LicensingHostEnvironment.IsTesting)
            return new FakeEmailSender();

        return new SmtpEmailSender(LicensingProgram.SmtpOptions);
    }
}
