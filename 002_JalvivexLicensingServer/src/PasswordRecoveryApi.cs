/*
 * Password recovery in two calls. The request step finds the account by e-mail, computes a code
 * from its stored recovery secret and mails it with a portal link. The confirm step recomputes the
 * code and, on a match, sets the new password. No code is stored, so a code matches only while
 * LicensingTokenClock stays in the window in which it was sent. The request step answers with one
 * fixed text and logs mail errors, so its reply does not show which addresses have accounts.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Jalvivex.Licensing.Server.Email;
using Jalvivex.Licensing.Server.Host;
using Models;

namespace Jalvivex.Licensing.Server;

/// <summary>A recovery confirmation was refused; answered with 400.</summary>
public sealed class PasswordRecoveryException : Exception
{
    public PasswordRecoveryException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Password recovery by e-mail: a six-digit time-based code over the user's stored recovery secret,
/// valid in the current window of <see cref="JalvivexEmailTemplates.CodeWindowSeconds"/> seconds.
/// </summary>
public static class PasswordRecoveryApi
{
    private const string RequestAcceptedMessage =
        "If the address belongs to an account, a recovery code has been sent to it.";

    /// <summary>Answers the same whether or not the e-mail belongs to a user.</summary>
    public static async Task<PasswordRecoveryRequestResponse> RequestRecoveryAsync(
        PasswordRecoveryRequest request,
        CancellationToken cancellationToken)
    {
        var db = LicensingProgram.DBAccess;
        var user = string.IsNullOrWhiteSpace(request.Email) ? null : db.User.FindByEmail(request.Email.Trim());
        if (user is not null)
        {
            try
            {
                // Creates the secret on first use; the confirm call then reads that same secret.
                var code = ComputeCode(db.User.GetOrCreateRecoverySecret(user.Id), LicensingTokenClock.UtcNow);
                var resetUrl = $"{LicensingProgram.ResolveSmtpOptions().PublicBaseUrl}/portal/index.html?recovery=1&email={Uri.EscapeDataString(user.Email)}";
                var content = JalvivexEmailTemplates.BuildPasswordRecovery(code, resetUrl);
                await LicensingEmail.Sender.SendAsync(new EmailMessage
                {
                    To = user.Email,
                    Subject = "Jalvivex password recovery",
                    PlainTextBody = content.PlainTextBody,
                    HtmlBody = content.HtmlBody,
                }, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Logged, not returned: a failure only for known addresses would reveal them.
                Console.Error.WriteLine($"[Licensing] Password recovery mail failed: {ex.Message}");
            }
        }

        return new PasswordRecoveryRequestResponse { Message = RequestAcceptedMessage };
    }

    public static PasswordRecoveryConfirmResponse ConfirmRecovery(PasswordRecoveryConfirmRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrWhiteSpace(request.Code)
            || string.IsNullOrWhiteSpace(request.NewPassword))
            throw new PasswordRecoveryException("email, code and newPassword are required.");

        var db = LicensingProgram.DBAccess;
        // An unknown address gets the same message as a wrong code.
        var user = db.User.FindByEmail(request.Email.Trim())
                   ?? throw new PasswordRecoveryException("Invalid or expired recovery code.");
        var expected = ComputeCode(db.User.GetOrCreateRecoverySecret(user.Id), LicensingTokenClock.UtcNow);
        // FixedTimeEquals returns false at once when the lengths differ, as with a five-digit
        // code; codes of equal length are compared without an early exit.
        if (!CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(expected),
                System.Text.Encoding.UTF8.GetBytes(request.Code.Trim())))
            throw new PasswordRecoveryException("Invalid or expired recovery code.");

        db.User.SetPassword(user.Id, request.NewPassword);
        return new PasswordRecoveryConfirmResponse { PasswordChanged = true };
    }

    /// <summary>RFC 6238 style: HMAC-SHA1 over the window counter, dynamic truncation, six digits.</summary>
    private static string ComputeCode(byte[] secret, DateTime utcNow)
    {
        Span<byte> counter = stackalloc byte[8];
        // The counter is the number of whole windows since the Unix epoch, written big-endian;
        // with a 300-second window, 1,000,000,000 seconds gives 3,333,333.
        BinaryPrimitives.WriteInt64BigEndian(counter,
            LicensingTokenClock.ToUnixSeconds(utcNow) / JalvivexEmailTemplates.CodeWindowSeconds);
        var hash = HMACSHA1.HashData(secret, counter);
        // The low four bits of the last byte pick an offset from 0 to 15; the 20-byte SHA-1 output
        // keeps offset plus 4 in range, and masking the top bit makes the value non-negative.
        var offset = hash[^1] & 0x0F;
        var value = BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset, 4)) & 0x7FFFFFFF;
        // Keeps the last six decimal digits, zero-padded: 12345678 gives '345678' and 4321 gives
        // '004321'.
        return (value % 1_000_000).ToString("D6");
    }
}
