/*
 * Checks sign-in, token validation and password recovery against the in-process server.
 * LicensingTokenClock is static and shared with the running app, so each test that moves it resets
 * it in finally. Recovery mail is captured by the fake sender the app uses in the Testing
 * environment.
 */
using System.Net;
using System.Text.RegularExpressions;
using Jalvivex.Licensing.ClientSDK;
using Jalvivex.Licensing.Server.Email;
using Jalvivex.Licensing.Server.Host;
using Models;

namespace Jalvivex.Licensing.Tests.Server;

[Collection("server")]
public sealed class SessionTests(ServerFixture server)
{
    [Fact]
    public async Task Sign_in_returns_a_token_and_a_wrong_password_fails_inside_the_envelope()
    {
        var seeded = server.Seed();

        // The token text starts with the user id, then the caller IP, then the expiry, separated
        // by "~".
        var login = await server.Client.LoginUserAsync(seeded.Email, seeded.Password);
        Assert.StartsWith($"userId:{seeded.IdUser}~ipAddress:127.0.0.1~exp:", login.Token);
        Assert.True(login.ExpiresAt > DateTime.UtcNow);

        // With a wrong password the raw endpoint still answers 200, and reports the failure as
        // Success false in the envelope. The SDK turns that into an exception with status 401.
        var (status, body) = await server.SendRawAsync<LoginUserResponse>(HttpMethod.Post, "/auth/sessions", null,
            new LoginUserRequest { Email = seeded.Email, Password = "wrong" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(body!.ResponseData!.Success);
        var error = await Assert.ThrowsAsync<LicensingClientException>(() => server.Client.LoginUserAsync(seeded.Email, "wrong"));
        Assert.Equal(401, error.StatusCode);
    }

    [Fact]
    public async Task User_accesses_need_a_token_bound_to_the_caller_ip_and_unexpired()
    {
        var seeded = server.Seed();
        var token = await server.LoginAsync(seeded);

        var (status, body) = await server.SendRawAsync<UserAccessResponse>(HttpMethod.Get, "/user-accesses", token);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(seeded.IdSubscription, Assert.Single(body!.ResponseData!.UserAccesses).IdSubscription);

        Assert.Equal(HttpStatusCode.Unauthorized, (await server.SendRawAsync<UserAccessResponse>(HttpMethod.Get, "/user-accesses")).Status);
        // Swapping in another existing user's id makes the token invalid, so the token cannot be
        // retargeted by editing its text.
        var tampered = token.Replace($"userId:{seeded.IdUser}", $"userId:{server.Seed().IdUser}");
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.SendRawAsync<UserAccessResponse>(HttpMethod.Get, "/user-accesses", tampered)).Status);
        using var otherAddress = server.HttpFromOtherAddress();
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await server.SendRawAsync<UserAccessResponse>(HttpMethod.Get, "/user-accesses", token, http: otherAddress)).Status);

        // The clock is moved one minute past the session lifetime, so the still-unchanged token
        // counts as expired.
        LicensingTokenClock.SetUtcNowForTests(DateTime.UtcNow.AddMinutes(LicensingTokenClock.UserSessionMinutes + 1));
        try
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await server.SendRawAsync<UserAccessResponse>(HttpMethod.Get, "/user-accesses", token)).Status);
        }
        finally
        {
            LicensingTokenClock.SetUtcNowForTests(null);
        }
    }

    [Fact]
    public async Task Password_recovery_mails_a_code_that_sets_the_new_password_in_its_window()
    {
        var seeded = server.Seed();
        // Fails unless the app's configured sender is the fake, whose last message the test reads.
        var mail = Assert.IsType<FakeEmailSender>(LicensingEmail.Sender);
        var now = DateTime.UtcNow;
        // The clock is frozen at now so the code window can be probed at exact offsets.
        LicensingTokenClock.SetUtcNowForTests(now);
        try
        {
            mail.Clear();
            // An unknown email sends no mail.
            var unknown = await server.SendRawAsync<PasswordRecoveryRequestResponse>(HttpMethod.Post,
                "/auth/password-recovery/request", null, new PasswordRecoveryRequest { Email = "nobody@example.test" });
            Assert.Null(mail.LastMessage);

            // An upper-cased email still finds the account. Its response message equals the one
            // for the unknown email, so the response does not reveal whether an account exists.
            var known = await server.SendRawAsync<PasswordRecoveryRequestResponse>(HttpMethod.Post,
                "/auth/password-recovery/request", null, new PasswordRecoveryRequest { Email = seeded.Email.ToUpperInvariant() });
            Assert.Equal(unknown.Body!.ResponseData!.Message, known.Body!.ResponseData!.Message);
            var message = mail.LastMessage!;
            Assert.Equal(seeded.Email, message.To);
            // The six-digit code is taken from the plain-text body and must appear in the HTML
            // body too.
            var code = Regex.Match(message.PlainTextBody, @"code: (\d{6})").Groups[1].Value;
            Assert.Contains(code, message.HtmlBody);

            // The guessed code is chosen to differ from the real one, so this request always
            // carries a wrong code.
            var confirm = new PasswordRecoveryConfirmRequest { Email = seeded.Email, Code = code == "000000" ? "000001" : "000000", NewPassword = "New-Password-1" };
            Assert.Equal(HttpStatusCode.BadRequest, (await server.SendRawAsync<PasswordRecoveryConfirmResponse>(HttpMethod.Post,
                "/auth/password-recovery/confirm", null, confirm)).Status);

            // At exactly now plus CodeWindowSeconds the correct code is already refused, so the
            // window's end is exclusive.
            LicensingTokenClock.SetUtcNowForTests(now.AddSeconds(JalvivexEmailTemplates.CodeWindowSeconds));
            confirm.Code = code;
            Assert.Equal(HttpStatusCode.BadRequest, (await server.SendRawAsync<PasswordRecoveryConfirmResponse>(HttpMethod.Post,
                "/auth/password-recovery/confirm", null, confirm)).Status);

            // Back inside the window, the same code sets the new password. The new password then
            // logs in and the old one fails.
            LicensingTokenClock.SetUtcNowForTests(now);
            var (status, body) = await server.SendRawAsync<PasswordRecoveryConfirmResponse>(HttpMethod.Post,
                "/auth/password-recovery/confirm", null, confirm);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True(body!.ResponseData!.PasswordChanged);
            Assert.False(string.IsNullOrEmpty((await server.Client.LoginUserAsync(seeded.Email, "New-Password-1")).Token));
            await Assert.ThrowsAsync<LicensingClientException>(() => server.Client.LoginUserAsync(seeded.Email, seeded.Password));
        }
        finally
        {
            LicensingTokenClock.SetUtcNowForTests(null);
        }
    }
}
