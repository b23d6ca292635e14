/*
 * Tests LicensingSessionStore, which holds a machine session loaded from an attach response. The
 * store hands out the machine token, refreshing it through the client once expiry is within the
 * refresh skew, and it verifies any license assertion from a status call before storing it. The
 * FakeLicensingClient records each refresh and status call.
 */
using Jalvivex.Licensing.ClientSDK;
using Models;

namespace Jalvivex.Licensing.Tests.Sdk;

public sealed class LicensingSessionStoreTests
{
    private readonly FakeLicensingClient _client = new();

    private LicensingSessionStore Create(TimeSpan? refreshSkew = null) => new(_client, new LicenseAssertionVerifier(), refreshSkew);

    /// <summary>
    /// ExpiresAt uses the real clock, because the store is built without a fake TimeProvider, so
    /// token lifetimes here are measured relative to the actual current time.
    /// </summary>
    private static AttachClientResponse Attach(TimeSpan tokenLifetime, LicenseAssertionDto? assertion = null) => new()
    {
        IdEndpoint = Guid.NewGuid(),
        MachineId = "machine-1",
        MachineSignature = "machine-sig",
        MachineToken = "token-1",
        ExpiresAt = DateTime.UtcNow + tokenLifetime,
        LicenseAssertion = assertion
    };

    private static LicenseAssertionDto Assertion(string signature, DateTime validUntil) => new()
    {
        IdSubscription = Guid.NewGuid(), ProductSlug = "controlplane-dns",
        ValidFrom = DateTime.UtcNow.AddDays(-10), ValidUntil = validUntil, Signature = signature
    };

    [Fact]
    public async Task Machine_token_requires_a_loaded_session()
    {
        // Asking for a token before Load throws and makes no refresh call.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Create().GetMachineTokenAsync());
        Assert.Empty(_client.RefreshCalls);
    }

    [Theory]
    [InlineData(null, 600, false)] // default 1 min skew, 10 min left
    [InlineData(null, 30, true)]   // inside the default skew
    [InlineData(20, 600, true)]    // inside a 20 min skew
    public async Task Machine_token_is_reused_until_it_is_within_the_refresh_skew(int? skewMinutes, int secondsLeft, bool refreshes)
    {
        var refreshedExpiry = DateTime.UtcNow.AddHours(1);
        _client.Refresh = () => new LoginMachineResponse { Success = true, MachineToken = "token-2", ExpiresAt = refreshedExpiry };
        var store = Create(skewMinutes is null ? null : TimeSpan.FromMinutes(skewMinutes.Value));
        store.Load(Attach(TimeSpan.FromSeconds(secondsLeft)));

        var first = await store.GetMachineTokenAsync();
        // The second call must reuse whichever token the first call produced, so at most one
        // refresh ever happens.
        var second = await store.GetMachineTokenAsync();

        Assert.Equal(refreshes ? "token-2" : "token-1", first);
        Assert.Equal(first, second);
        Assert.Equal(refreshes ? [("machine-1", "machine-sig")] : Array.Empty<(string, string)>(), _client.RefreshCalls);
        if (refreshes) Assert.Equal(refreshedExpiry, store.TokenExpiresAt);
    }

    [Theory]
    [InlineData("status-sig", 30, true)]
    [InlineData(" ", 30, false)]          // unsigned
    [InlineData("status-sig", -1, false)] // outside its window
    public async Task Status_assertion_is_verified_before_it_replaces_the_stored_one(string signature, int daysLeft, bool valid)
    {
        var previous = Assertion("attach-sig", DateTime.UtcNow.AddDays(5));
        var returned = Assertion(signature, DateTime.UtcNow.AddDays(daysLeft));
        _client.Status = () => new LicenseStatusResponse { SubscriptionValid = true, LicenseAssertion = returned };
        var store = Create();
        store.Load(Attach(TimeSpan.FromHours(1), previous));

        if (valid)
        {
            Assert.Same(returned, (await store.GetStatusAsync()).LicenseAssertion);
            Assert.Same(returned, store.LicenseAssertion);
        }
        else
        {
            // A failed check throws with status 422, and the stored assertion from the attach
            // stays in place.
            var ex = await Assert.ThrowsAsync<LicensingClientException>(() => store.GetStatusAsync());
            Assert.Equal(422, ex.StatusCode);
            Assert.Same(previous, store.LicenseAssertion);
        }
        // The status call uses the attach token, since one hour of lifetime is well outside the
        // default skew.
        Assert.Equal(["token-1"], _client.StatusCalls);
    }
}
