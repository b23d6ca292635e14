/*
 * Async contract for delivering one EmailMessage, with an optional cancellation token.
 */
namespace Jalvivex.Licensing.Server.Email;

public interface IEmailSender
{
    Task SendAsync(EmailMessage message, CancellationToken cancellationToken = default);
}
