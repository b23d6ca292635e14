/*
 * Carries one outgoing email: recipient, subject, and plain-text and HTML bodies, all required
 * when the object is created.
 */
namespace Jalvivex.Licensing.Server.Email;

public sealed class EmailMessage
{
    public required string To { get; init; }
    public required string Subject { get; init; }
    public required string PlainTextBody { get; init; }
    public required string HtmlBody { get; init; }
}
