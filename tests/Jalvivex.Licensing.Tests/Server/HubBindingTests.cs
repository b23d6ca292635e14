/*
 * Exercises hub binding through the SDK client against the shared fixture. It covers entitlement
 * listings, the bind, transfer, token rotation, list and release lifecycle, rebind reconciliation,
 * and refusals over quota, without access or when suspended. It also covers single and batch
 * confirmation, revalidation through HubLicenseValidationCoordinator, and rejection of tampered
 * assertions along with offline envelopes. Each test seeds its own product and subscription, so
 * quotas and histories never mix between tests. Confirm turns a bind response into the
 * confirmation request the hub would send later.
 */
using System.Net;
using Jalvivex.Licensing.ClientSDK;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Models;

namespace Jalvivex.Licensing.Tests.Server;

[Collection("server")]
public sealed class HubBindingTests(ServerFixture server)
{
    [Fact]
    public async Task Entitlements_report_quota_and_the_rebind_hint_for_a_bound_hub()
    {
        var seeded = server.Seed(hubLicenses: 1);
        var token = await server.LoginAsync(seeded);
        // With one hub licence and nothing bound, the single entitlement can bind. An unknown
        // product slug yields an empty list rather than an error.
        Assert.True(Assert.Single(await server.Client.ListEntitlementsAsync(seeded.ProductSlug, token)).CanBind);
        Assert.Empty(await server.Client.ListEntitlementsAsync("no-such-product", token));

        // Binding alpha uses the only hub slot, so the entitlement turns to a quota denial.
        await server.BindAsync(seeded, token, "alpha");
        var full = Assert.Single(await server.Client.ListEntitlementsAsync(seeded.ProductSlug, token));
        Assert.False(full.CanBind);
        Assert.Equal("Hub quota full", full.DenialReason);

        // The query passes the bound hub's own hostname hash, upper-cased, and its install id.
        // That makes the full entitlement bindable again, which shows the hint recognises the same
        // hub regardless of hash letter case.
        var hub = ServerFixture.HubFingerprint("alpha");
        var (_, hinted) = await server.SendRawAsync<List<LicenseEntitlementResponse>>(HttpMethod.Get,
            $"/licensing/entitlements?productSlug={seeded.ProductSlug}&hostnameHash={hub.HostnameHash.ToUpperInvariant()}&installId={hub.ProductInstanceId}", token);
        Assert.True(Assert.Single(hinted!.ResponseData!).CanBind);

        // An end date one hour in the past makes the subscription expired, which gives a different
        // denial reason.
        var expired = server.Seed(endDate: DateTime.UtcNow.AddHours(-1));
        var expiredEntitlement = Assert.Single(await server.Client.ListEntitlementsAsync(expired.ProductSlug, await server.LoginAsync(expired)));
        Assert.Equal("Subscription is suspended or expired.", expiredEntitlement.DenialReason);
    }

    [Fact]
    public async Task Hub_binding_lifecycle_bind_list_transfer_rotate_and_release()
    {
        var seeded = server.Seed(hubLicenses: 2);
        var token = await server.LoginAsync(seeded);

        // A fresh bind returns a credential prefixed "HUB-", a license assertion naming the
        // subscription, and an active count of 1.
        var alpha = await server.BindAsync(seeded, token, "alpha");
        Assert.StartsWith("HUB-", alpha.HubCredential);
        Assert.Equal(seeded.IdSubscription, alpha.LicenseAssertion!.IdSubscription);
        Assert.Equal(1, alpha.ActiveHubCount);

        // Transfer moves the binding from alpha's instance to beta's fingerprint, which yields a
        // new hub instance id.
        var moved = await server.Client.TransferHubBindingAsync(new TransferHubBindingRequest
        {
            IdSubscription = seeded.IdSubscription,
            ProductSlug = seeded.ProductSlug,
            FromHubInstanceId = alpha.HubInstanceId,
            NewHubFingerprint = ServerFixture.HubFingerprint("beta"),
        }, token);
        Assert.NotEqual(alpha.HubInstanceId, moved.HubInstanceId);

        // Rotation issues a new attach token, after which attaching a client with the old token
        // gets 401.
        var rotated = await server.Client.RotateLicenseAttachTokenAsync(new RotateLicenseAttachTokenRequest
        {
            IdSubscription = seeded.IdSubscription,
            HubInstanceId = moved.HubInstanceId,
        }, token);
        Assert.NotEqual(moved.LicenseAttachToken, rotated.LicenseAttachToken);
        // The attach rate limit is cleared first, so the 401 cannot come from throttling left by
        // earlier tests.
        server.ResetAttachRateLimit();
        var stale = await Assert.ThrowsAsync<LicensingClientException>(() => server.Client.AttachClientAsync(new AttachClientRequest
        {
            Fingerprint = ServerFixture.ClientFingerprint("pc1"),
            LicenseAttachToken = moved.LicenseAttachToken,
        }));
        Assert.Equal(401, stale.StatusCode);

        // With two hub licences, the moved binding and gamma are active in that order, leaving no
        // slot. The transferred-away alpha is the only history entry.
        var gamma = await server.BindAsync(seeded, token, "gamma");
        var listed = await server.Client.ListHubBindingsAsync(seeded.IdSubscription, token);
        Assert.Equal([moved.HubInstanceId, gamma.HubInstanceId], listed.ActiveBindings.Select(b => b.HubInstanceId));
        Assert.Equal(alpha.HubInstanceId, Assert.Single(listed.History).HubInstanceId);
        Assert.Equal(0, listed.RemainingHubSlots);

        // The hub can release itself with its own credential and no user token. The user then
        // releases gamma with a session token.
        await server.Client.ReleaseHubBindingAsHubAsync(new ReleaseHubBindingAsHubRequest
        {
            IdSubscription = seeded.IdSubscription,
            HubInstanceId = moved.HubInstanceId,
            HubCredential = moved.HubCredential,
        });
        var release = new ReleaseHubBindingRequest { IdSubscription = seeded.IdSubscription, HubInstanceId = gamma.HubInstanceId };
        await server.Client.ReleaseHubBindingAsync(release, token);
        // Releasing gamma a second time gets 404, because it is no longer active.
        Assert.Equal(404, (await Assert.ThrowsAsync<LicensingClientException>(() => server.Client.ReleaseHubBindingAsync(release, token))).StatusCode);
        var released = await server.Client.ListHubBindingsAsync(seeded.IdSubscription, token);
        Assert.Empty(released.ActiveBindings);
        // History then holds all three bindings: alpha from the transfer, plus the two released
        // ones.
        Assert.Equal(3, released.History.Count);
    }

    [Fact]
    public async Task Bind_reconciles_a_rebind_and_refuses_past_quota_without_access_or_validity()
    {
        var seeded = server.Seed(hubLicenses: 1);
        var token = await server.LoginAsync(seeded);
        var first = await server.BindAsync(seeded, token, "alpha");

        // Binding the same fingerprint again reuses the hub instance and keeps the count at 1, but
        // issues a new credential.
        var again = await server.BindAsync(seeded, token, "alpha");
        Assert.Equal(first.HubInstanceId, again.HubInstanceId);
        Assert.NotEqual(first.HubCredential, again.HubCredential);
        Assert.Equal(1, again.ActiveHubCount);
        // Once the credential has been reissued, the first credential is refused with 401.
        var oldCredential = await Assert.ThrowsAsync<LicensingClientException>(() => server.Client.ConfirmHubBindingAsync(Confirm(first)));
        Assert.Equal(401, oldCredential.StatusCode);

        // A different hub past the one-licence quota gets 409.
        Assert.Equal(409, (await Assert.ThrowsAsync<LicensingClientException>(() => server.BindAsync(seeded, token, "beta"))).StatusCode);
        var stranger = server.Seed();
        // A user with no access to the subscription gets 403. The token is fetched synchronously
        // inside the lambda.
        Assert.Equal(403, (await Assert.ThrowsAsync<LicensingClientException>(
            () => server.BindAsync(seeded, server.LoginAsync(stranger).Result, "beta"))).StatusCode);
        // A subscription seeded as suspended refuses even its own user with 403.
        var suspended = server.Seed(suspensionStatus: 1);
        Assert.Equal(403, (await Assert.ThrowsAsync<LicensingClientException>(
            () => server.BindAsync(suspended, server.LoginAsync(suspended).Result, "alpha"))).StatusCode);
    }

    [Fact]
    public async Task Hub_revalidation_confirms_single_and_batch_through_the_coordinator()
    {
        // Three licences leave room for both alpha and beta.
        var seeded = server.Seed(hubLicenses: 3);
        var token = await server.LoginAsync(seeded);
        var alpha = await server.BindAsync(seeded, token, "alpha");
        var beta = await server.BindAsync(seeded, token, "beta");

        var confirmed = await server.Client.ConfirmHubBindingAsync(Confirm(alpha));
        Assert.True(confirmed.Succeeded);
        Assert.Equal(HubLicenseRevalidationMode.OnlineSignedValidation, confirmed.RevalidationMode);
        // The confirmation reports online signed validation with a 60-minute validation TTL.
        Assert.Equal(60, confirmed.TimingPolicy!.ValidationTtlMinutes);

        // Batch results keep request order. A wrong credential on the second item gives that item
        // a 401 while the first still succeeds.
        var wrong = Confirm(beta);
        wrong.HubCredential = "HUB-wrong";
        var batch = await server.Client.ConfirmHubBindingsBatchAsync(new ConfirmHubBindingBatchRequest { Items = [Confirm(alpha), wrong] });
        Assert.True(batch.Items[0].Succeeded);
        Assert.Equal(401, batch.Items[1].Error!.StatusCode);

        // The coordinator is given an in-memory repository holding two bindings from different
        // products, with both product slugs configured. After one full revalidation pass, every
        // status in the snapshot must be Valid.
        var repository = new InMemoryLicensingHubBindingRepository();
        await repository.UpsertAsync(HubBindingState.FromBindResponse(alpha));
        var other = server.Seed();
        await repository.UpsertAsync(HubBindingState.FromBindResponse(await server.BindAsync(other, await server.LoginAsync(other), "alpha")));
        var coordinator = new HubLicenseValidationCoordinator(new LicensingHubService(server.Client), repository,
            Options.Create(new HubLicenseValidationOptions { HubProductSlugs = [seeded.ProductSlug, other.ProductSlug] }),
            NullLogger<HubLicenseValidationCoordinator>.Instance);
        await coordinator.RevalidateAllAsync();
        Assert.All(coordinator.GetStatusSnapshot(), status => Assert.Equal(HubLicenseOperationalPhase.Valid, status.Phase));
    }

    [Fact]
    public async Task Confirm_refuses_tampered_assertions_and_invalid_subscriptions_and_sends_offline_envelopes()
    {
        var seeded = server.Seed();
        var token = await server.LoginAsync(seeded);
        var alpha = await server.BindAsync(seeded, token, "alpha");

        // Extending ValidUntil on the returned assertion without re-signing it makes the server
        // reject the confirmation with 422.
        var tampered = Confirm(alpha);
        tampered.LicenseAssertion!.ValidUntil = DateTime.UtcNow.AddYears(5);
        Assert.Equal(422, (await Assert.ThrowsAsync<LicensingClientException>(() => server.Client.ConfirmHubBindingAsync(tampered))).StatusCode);

        // Suspending the subscription directly in the database makes later confirmations fail with
        // 403.
        server.Execute("UPDATE subscriptions SET suspension_status = 1 WHERE id = @p0", seeded.IdSubscription);
        Assert.Equal(403, (await Assert.ThrowsAsync<LicensingClientException>(() => server.Client.ConfirmHubBindingAsync(Confirm(alpha)))).StatusCode);

        // A product policy row set to offline mode makes confirmation return a signed offline
        // envelope for that product.
        var offline = server.Seed(revalidationMode: (int)HubLicenseRevalidationMode.OfflineSignedLicense);
        var offlineHub = await server.BindAsync(offline, await server.LoginAsync(offline), "alpha");
        var envelope = (await server.Client.ConfirmHubBindingAsync(Confirm(offlineHub))).OfflineEnvelope!;
        Assert.Equal(HubLicenseRevalidationMode.OfflineSignedLicense, envelope.RevalidationMode);
        Assert.Equal(offline.ProductSlug, envelope.ProductSlug);
        Assert.False(string.IsNullOrEmpty(envelope.SignatureBase64));
    }

    private static ConfirmHubBindingRequest Confirm(BindLicenseResponse bound) => new()
    {
        IdSubscription = bound.IdSubscription,
        HubInstanceId = bound.HubInstanceId,
        HubCredential = bound.HubCredential,
        LicenseAssertion = bound.LicenseAssertion,
    };
}
