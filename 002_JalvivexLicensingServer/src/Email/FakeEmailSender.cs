namespace Jalvivex.Licensing.Server.Email;

/// <summary>Test email sender that captures the last message instead of sending.</summary>
public sealed class FakeEmailSender : IEmailSender
{
    /// <summary>
    /// Volatile access lets a test thread see a message written by a request thread. Only the most
    /// recent message is kept.
    /// </summary>
    private EmailMessage? _last;

    public EmailMessage? LastMessage => Volatile.Read(ref _last);

    public Task SendAsync(EmailMessage message, CancellationToken cancellationToken = default)
    {
        Volatile.Write(ref _last, message);
        return Task.CompletedTask;
    }

    public void Clear() => Volatile.Write(ref _last, null);
}
