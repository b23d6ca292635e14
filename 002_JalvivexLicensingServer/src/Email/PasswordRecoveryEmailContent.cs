/*
 * Carries an email's HTML and plain-text bodies together as one value.
 */
namespace Jalvivex.Licensing.Server.Email;

/// <summary>
/// Record equality compares both body strings by value.
/// </summary>
internal sealed record PasswordRecoveryEmailContent(
    string HtmlBody,
    string PlainTextBody);
