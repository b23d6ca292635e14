/*
 * Drives HubLicenseValidationCoordinator against a recording fake licensing client, an in-memory
 * binding repository and a hand-moved clock that starts at a fixed UTC instant. Each test seeds
 * bindings straight into the repository, scripts the client's Confirm or Batch answers, then calls
 * RevalidateAllAsync or TickAsync and reads per-binding and per-product status. Between them, the
 * tests pin down which failures start grace and which deny at once, when grace ends, when a tick
 * is due, and how alert kinds and alert texts are worded.
 */
using Jalvivex.Licensing.ClientSDK;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Models;
using static Jalvivex.Licensing.ClientSDK.HubLicenseOperationalPhase;

namespace Jalvivex.Licensing.Tests.Sdk;

public sealed class HubLicenseValidationCoordinatorTests
{
    private const string Dns = "controlplane-dns";
    private const string Cert = "controlplane-certificate";
    /// <summary>
    /// Every binding's ValidFrom, default ValidUntil and bind time are derived from this instant,
    /// and FakeTime starts here too, so expected timestamps can be computed exactly.
    /// </summary>
    private static readonly DateTime Start = new(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);

    private readonly FakeLicensingClient _client = new();
    private readonly InMemoryLicensingHubBindingRepository _repository = new();
    /// <summary>
    /// xUnit builds a new class instance for each test, so these three fakes are never shared
    /// between tests.
    /// </summary>
    private readonly FakeTime _time = new(Start);

    /// <summary>
    /// Only the two slugs listed here are known hub products, and that order fixes the order of
    /// GetStatusSnapshot. Leaving gracePeriod null keeps the options default, which the theory at
    /// 178 reads back as HubLicenseTimingDefaults.OnlineDefault().GracePeriodMinutes.
    /// </summary>
    private HubLicenseValidationCoordinator Create(TimeSpan? gracePeriod = null)
    {
        var options = new HubLicenseValidationOptions { HubProductSlugs = { Dns, Cert } };
        if (gracePeriod is not null) options.GracePeriod = gracePeriod.Value;
        return new HubLicenseValidationCoordinator(new LicensingHubService(_client), _repository, Options.Create(options),
            NullLogger<HubLicenseValidationCoordinator>.Instance, _time);
    }

    /// <summary>
    /// Builds the binding from a bind response as if the server had just answered. The instance id
    /// and credential are derived from the subscription id, and the signature is always "bind-sig",
    /// so later tests can check exactly what the coordinator sends back.
    /// </summary>
    private async Task<Guid> BindAsync(string productSlug, DateTime? validUntil = null)
    {
        var id = Guid.NewGuid();
        var response = new BindLicenseResponse
        {
            IdSubscription = id,
            HubInstanceId = $"hub-{id}",
            HubCredential = $"cred-{id}",
            LicenseAssertion = new LicenseAssertionDto
            {
                IdSubscription = id, ProductSlug = productSlug, ValidFrom = Start.AddDays(-1),
                ValidUntil = validUntil ?? Start.AddYears(1), Signature = "bind-sig"
            }
        };
        await _repository.UpsertAsync(HubBindingState.FromBindResponse(response, Start));
        return id;
    }

    /// <summary>
    /// A successful confirm. Its timing policy is null by default, which leaves the coordinator on
    /// its configured timings.
    /// </summary>
    private static ConfirmHubBindingResponse Ok(HubLicenseTimingPolicyDto? policy = null,
        HubLicenseRevalidationMode mode = HubLicenseRevalidationMode.OnlineSignedValidation) =>
        new() { Succeeded = true, RevalidationMode = mode, TimingPolicy = policy };

    /// <summary>
    /// Status 0 stands for a transport failure (HttpRequestException). Any other value becomes a
    /// LicensingClientException that carries that HTTP status.
    /// </summary>
    private static Exception Failure(int status) => status == 0
        ? new HttpRequestException("Connection refused")
        : new LicensingClientException($"Server answered {status}.", status);

    [Fact]
    public async Task RevalidateAll_uses_the_batch_call_and_classifies_each_item()
    {
        var a = await BindAsync(Dns);
        var b = await BindAsync(Dns);
        var c = await BindAsync(Cert);
        var d = await BindAsync(Cert);
        // The four bindings cover four outcomes: a succeeds, b gets a 401, c gets a 503, and d has
        // no item at all in the batch answer.
        _client.Batch = _ => new ConfirmHubBindingBatchResponse
        {
            Items =
            {
                new() { IdSubscription = a, Succeeded = true, Payload = Ok() },
                new() { IdSubscription = b, Error = new() { StatusCode = 401, Message = "Credential revoked." } },
                new() { IdSubscription = c, Error = new() { StatusCode = 503, Message = "Busy." } }
                // d is missing from the answer
            }
        };
        var coordinator = Create();

        await coordinator.RevalidateAllAsync();

        var request = Assert.Single(_client.BatchCalls);
        // Both sides are sorted, so the test does not depend on the order in which the coordinator
        // lists bindings in its batch.
        Assert.Equal(new[] { a, b, c, d }.Order(), request.Items.Select(i => i.IdSubscription).Order());
        Assert.All(request.Items, i => Assert.Equal(($"hub-{i.IdSubscription}", $"cred-{i.IdSubscription}", "bind-sig"),
            (i.HubInstanceId, i.HubCredential, i.LicenseAssertion!.Signature)));
        // Once the batch call answers, no binding may fall back to a single confirm, not even d,
        // which the answer left out.
        Assert.Empty(_client.ConfirmCalls);
        (HubLicenseOperationalPhase, HubLicenseFailureReasonKind) Of(Guid id) =>
            (coordinator.GetBindingStatus(id)!.Phase, coordinator.GetBindingStatus(id)!.FailureReasonKind);
        // Expected mapping: success gives Valid, 401 gives Denied as InvalidBinding, 503 gives
        // Grace as Unreachable, and a missing item gives Grace as Unknown.
        Assert.Equal((Valid, HubLicenseFailureReasonKind.None), Of(a));
        Assert.Equal((Denied, HubLicenseFailureReasonKind.InvalidBinding), Of(b));
        Assert.Equal("Credential revoked.", coordinator.GetBindingStatus(b)!.LastError);
        Assert.Equal((Grace, HubLicenseFailureReasonKind.Unreachable), Of(c));
        Assert.Equal((Grace, HubLicenseFailureReasonKind.Unknown), Of(d));

        // One of the two DNS bindings is denied: the product keeps working but shows the mixed message.
        var dns = coordinator.GetProductStatus(Dns);
        // A product stays operational as long as at least one of its bindings is usable. Here, one
        // Valid binding beside one Denied binding keeps DNS Valid but raises the RevalidationGrace
        // alert.
        Assert.True(coordinator.IsProductOperational(Dns));
        Assert.Equal((Valid, HubLicenseAlertKind.RevalidationGrace), (dns.Phase, dns.AlertKind));
        Assert.StartsWith("1 of 2 Control Plane DNS license(s) on this hub could not be revalidated.", dns.AlertMessage);
    }

    [Fact]
    public async Task RevalidateAll_falls_back_to_single_confirms_when_the_batch_endpoint_is_missing()
    {
        var a = await BindAsync(Dns);
        var b = await BindAsync(Cert);
        // A 404 from the batch endpoint is what triggers the per-binding fallback.
        _client.Batch = _ => throw new LicensingClientException("Not found.", 404);
        var coordinator = Create();

        await coordinator.RevalidateAllAsync();

        Assert.Single(_client.BatchCalls);
        // The fallback sends one confirm per binding, carrying the same stored instance id,
        // credential and signature that a batch item would carry.
        Assert.Equal(new[] { a, b }.Order(), _client.ConfirmCalls.Select(r => r.IdSubscription).Order());
        Assert.All(_client.ConfirmCalls, r => Assert.Equal(($"hub-{r.IdSubscription}", $"cred-{r.IdSubscription}", "bind-sig"),
            (r.HubInstanceId, r.HubCredential, r.LicenseAssertion!.Signature)));
        Assert.True(coordinator.IsProductOperational(Dns) && coordinator.IsProductOperational(Cert));
    }

    /// <summary>
    /// Expected split: 5xx, 403 and transport failures start grace, while 400, 401, 404 and 422
    /// deny at once.
    /// </summary>
    [Theory]
    [InlineData(500, Grace)]
    [InlineData(403, Grace)]
    [InlineData(0, Grace)] // unexpected exception (server unreachable)
    [InlineData(400, Denied)]
    [InlineData(401, Denied)]
    [InlineData(404, Denied)]
    [InlineData(422, Denied)]
    public async Task Single_confirm_failure_starts_grace_or_denies_at_once(int status, HubLicenseOperationalPhase expected)
    {
        await BindAsync(Dns);
        _client.Confirm = _ => throw Failure(status);
        var coordinator = Create();

        await coordinator.RevalidateAllAsync();

        var product = coordinator.GetProductStatus(Dns);
        // FakeLicensingClient records each request before the scripted exception is thrown, so the
        // single failed call is still counted.
        Assert.Single(_client.ConfirmCalls);
        Assert.Equal(expected, product.Phase);
        Assert.Equal(expected == Grace, coordinator.IsProductOperational(Dns));
        if (expected == Grace)
        {
            // Grace is expected to end one default grace period after the failure. Start does not
            // move in this test, so the failure time equals Start.
            var graceEnds = Start.AddMinutes(HubLicenseTimingDefaults.OnlineDefault().GracePeriodMinutes);
            Assert.Equal(HubLicenseAlertKind.RevalidationGrace, product.AlertKind);
            Assert.Equal(graceEnds, product.GraceEndsAtUtc);
            Assert.Contains($"Services remain available until {graceEnds:u} UTC.", product.AlertMessage);
        }
        else
        {
            Assert.Equal(HubLicenseAlertKind.RevalidationDenied, product.AlertKind);
            Assert.Null(product.GraceEndsAtUtc);
            Assert.Contains("Services are disabled.", product.AlertMessage);
        }
    }

    [Fact]
    public async Task Grace_turns_denied_at_exactly_its_end_and_a_later_success_restores_valid()
    {
        var id = await BindAsync(Dns);
        // With a 2 h grace and a failure at Start, grace ends at Start + 2 h.
        _client.Confirm = _ => throw Failure(503);
        var coordinator = Create(gracePeriod: TimeSpan.FromHours(2));
        await coordinator.RevalidateAllAsync();

        // At 1 s before the end, the tick still retries and fails, yet GraceEndsAtUtc stays at
        // Start + 2 h instead of restarting from the new failure.
        _time.Advance(TimeSpan.FromHours(2) - TimeSpan.FromSeconds(1));
        await coordinator.TickAsync(); // fails again: the grace clock is not restarted
        Assert.Equal((Grace, (DateTime?)Start.AddHours(2)), (coordinator.GetBindingStatus(id)!.Phase, coordinator.GetBindingStatus(id)!.GraceEndsAtUtc));
        Assert.Equal(2, _client.ConfirmCalls.Count);

        // At exactly Start + 2 h the binding turns Denied. The call count staying at 2 shows that
        // this tick did not contact the server.
        _time.Advance(TimeSpan.FromSeconds(1));
        await coordinator.TickAsync();
        Assert.Equal(Denied, coordinator.GetProductStatus(Dns).Phase);
        Assert.False(coordinator.IsProductOperational(Dns));
        Assert.Equal(2, _client.ConfirmCalls.Count);

        _client.Confirm = _ => Ok();
        // An explicit RevalidateAllAsync still reaches a denied binding. Its success clears
        // GraceStartedUtc and stamps LastValidatedUtc with the current fake time.
        await coordinator.RevalidateAllAsync();
        var product = coordinator.GetProductStatus(Dns);
        Assert.Equal((Valid, HubLicenseAlertKind.None, (DateTime?)null), (product.Phase, product.AlertKind, product.GraceStartedUtc));
        Assert.Equal(_time.UtcNow, product.LastValidatedUtc);
        Assert.True(coordinator.IsProductOperational(Dns));
    }

    /// <summary>
    /// The next refresh falls due at the last validation plus TTL minus skew. With no server policy
    /// the options give 60 − 5 = 55 min; a server policy of 120 − 10 = 110 min overrides them.
    /// </summary>
    [Theory]
    [InlineData(false, 55)] // options: 60 min TTL - 5 min skew
    [InlineData(true, 110)] // server policy: 120 min TTL - 10 min skew
    public async Task Tick_refreshes_only_when_ttl_minus_skew_has_passed(bool serverPolicy, int dueAfterMinutes)
    {
        await BindAsync(Dns);
        var policy = new HubLicenseTimingPolicyDto
            { ValidationTtlMinutes = 120, RefreshSkewMinutes = 10, GracePeriodMinutes = 60, ReminderIntervalMinutes = 30 };
        _client.Confirm = _ => Ok(serverPolicy ? policy : null);
        var coordinator = Create();
        await coordinator.RevalidateAllAsync();

        // One second before the due time, the tick must not call Confirm.
        _time.Advance(TimeSpan.FromMinutes(dueAfterMinutes) - TimeSpan.FromSeconds(1));
        await coordinator.TickAsync();
        Assert.Single(_client.ConfirmCalls);

        _time.Advance(TimeSpan.FromSeconds(1));
        await coordinator.TickAsync();
        Assert.Equal(2, _client.ConfirmCalls.Count);
        // After the refresh, the next due time moves forward by the same interval from the new
        // fake time.
        Assert.Equal(_time.UtcNow.AddMinutes(dueAfterMinutes), coordinator.GetProductStatus(Dns).NextRefreshDueUtc);
    }

    [Fact]
    public async Task Tick_never_contacts_the_server_in_offline_grace_mode()
    {
        await BindAsync(Dns);
        // When a confirm answers in OfflineGracePeriod mode, later ticks stop reaching the server.
        _client.Confirm = _ => Ok(mode: HubLicenseRevalidationMode.OfflineGracePeriod);
        var coordinator = Create();
        await coordinator.RevalidateAllAsync();
        // Scripting a 503 here would push the binding into Grace if any tick contacted the server.
        // The 60-day advance and the single call both show that no tick does.
        _client.Confirm = _ => throw Failure(503);

        _time.Advance(TimeSpan.FromDays(60));
        await coordinator.TickAsync();

        Assert.Single(_client.ConfirmCalls);
        Assert.Equal(Valid, coordinator.GetProductStatus(Dns).Phase);
    }

    [Fact]
    public async Task Snapshot_shows_products_without_bindings_as_not_licensed()
    {
        var id = await BindAsync(Dns);
        var coordinator = Create();
        await coordinator.RevalidateAllAsync();

        var snapshot = coordinator.GetStatusSnapshot();

        // Products appear in the order they were configured, including products that have no
        // binding.
        Assert.Equal(new[] { Dns, Cert }, snapshot.Select(s => s.ProductSlug));
        Assert.Equal((Valid, HubLicenseAlertKind.None), (snapshot[0].Phase, snapshot[0].AlertKind));
        Assert.Equal((NotBound, HubLicenseAlertKind.NotLicensed), (snapshot[1].Phase, snapshot[1].AlertKind));
        // The NotLicensed alert uses a display name for the product, not the slug.
        Assert.Equal("ControlPlane Certificate is not licensed on this install. Activate a license under Administration -> Licensing.",
            snapshot[1].AlertMessage);
        Assert.False(coordinator.IsProductOperational(Cert));

        // Releasing the binding from the repository makes the product unbound on the next tick.
        await _repository.SoftDeleteAsync(id);
        await coordinator.TickAsync();
        Assert.Equal(NotBound, coordinator.GetProductStatus(Dns).Phase);
        Assert.Null(coordinator.GetBindingStatus(id));
    }

    [Theory]
    [InlineData(30, HubLicenseAlertKind.ExpiringSoon)]
    [InlineData(31, HubLicenseAlertKind.None)]
    public async Task Valid_product_warns_when_its_assertion_ends_within_30_days(int daysLeft, HubLicenseAlertKind expected)
    {
        // The expiry warning is inclusive: ValidUntil at Start + 30 days gives ExpiringSoon, while
        // Start + 31 days gives no alert.
        var validUntil = Start.AddDays(daysLeft);
        await BindAsync(Dns, validUntil);
        var coordinator = Create();
        await coordinator.RevalidateAllAsync();

        var product = coordinator.GetProductStatus(Dns);

        Assert.Equal((Valid, expected, (DateTime?)validUntil), (product.Phase, product.AlertKind, product.ValidUntilUtc));
        Assert.Equal(expected == HubLicenseAlertKind.ExpiringSoon
            ? $"Control Plane DNS license expires on {validUntil:u} UTC. Renew the subscription before that date."
            : null, product.AlertMessage);
    }

    [Theory]
    [InlineData("server-sig", true)]
    [InlineData(" ", false)]
    [InlineData(null, false)] // no assertion in the answer
    public async Task Confirm_replaces_the_stored_assertion_only_when_it_is_signed(string? signature, bool replaced)
    {
        var id = await BindAsync(Dns);
        // The cases are: a properly signed assertion, a blank signature, and no assertion at all.
        // Only the first may replace the stored bind assertion.
        var returned = signature is null ? null : new LicenseAssertionDto
        {
            IdSubscription = id, ProductSlug = Dns, ValidFrom = Start, ValidUntil = Start.AddYears(2), Signature = signature
        };
        _client.Confirm = _ => new ConfirmHubBindingResponse { Succeeded = true, LicenseAssertion = returned };
        var coordinator = Create();

        await coordinator.RevalidateAllAsync();

        var stored = (await _repository.FindActiveBySubscriptionAsync(id))!.LicenseAssertion;
        // Both the repository copy and the product's ValidUntilUtc must follow the replacement, or
        // both keep the bind values. In every case the product stays Valid, because the confirm
        // itself succeeded.
        Assert.Equal(replaced ? "server-sig" : "bind-sig", stored.Signature);
        Assert.Equal(replaced ? Start.AddYears(2) : Start.AddYears(1), coordinator.GetProductStatus(Dns).ValidUntilUtc);
        Assert.Equal(Valid, coordinator.GetProductStatus(Dns).Phase);
    }
}
