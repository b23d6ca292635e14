/*
 * Exercises client attachment against a running server provided by the shared ServerFixture. Each
 * test seeds its own subscription, logs in, binds a hub named "alpha", then attaches machines with
 * a registration key or the hub's license attach token. The tests check grant listing and
 * revocation, session refresh, status, heartbeat and detach, device-seat limits, products without
 * client seats, and the attach rate limit. Some tests call ResetAttachRateLimit first, because
 * attach attempts are recorded in a table that the whole collection shares.
 */
using System.Net;
using Jalvivex.Licensing.ClientSDK;
using Models;

namespace Jalvivex.Licensing.Tests.Server;

/// <summary>
/// The "server" collection shares one fixture, so its tests do not run in parallel with each other.
/// </summary>
[Collection("server")]
public sealed class ClientAttachTests(ServerFixture server)
{
    [Fact]
    public async Task Registration_keys_are_listed_and_revoked_once()
    {
        var seeded = server.Seed();
        var token = await server.LoginAsync(seeded);
        var hub = await server.BindAsync(seeded, token, "alpha");

        var key = await server.Client.CreateClientRegistrationKeyAsync(new CreateClientRegistrationKeyRequest
        {
            IdSubscription = seeded.IdSubscription,
            HubInstanceId = hub.HubInstanceId,
            Label = "front desk",
        }, token);
        var listed = (await server.Client.ListAttachGrantsAsync(seeded.IdSubscription, token)).Single(g => g.GrantId == key.GrantId);
        // A new registration key is listed as a client-scoped grant with one use, active, and tied
        // to the hub it was created for.
        Assert.Equal(("client", 1, true, hub.HubInstanceId), (listed.GrantScope, listed.MaxUses, listed.IsActive, listed.HubInstanceId));

        await server.Client.RevokeAttachGrantAsync(key.GrantId, token);
        // A second revoke of the same grant answers 409, and attaching with the revoked key
        // answers 401.
        Assert.Equal(409, (await Assert.ThrowsAsync<LicensingClientException>(() => server.Client.RevokeAttachGrantAsync(key.GrantId, token))).StatusCode);
        server.ResetAttachRateLimit();
        Assert.Equal(401, (await Assert.ThrowsAsync<LicensingClientException>(() => server.Client.AttachClientAsync(new AttachClientRequest
        {
            Fingerprint = ServerFixture.ClientFingerprint("pc1"),
            RegistrationKey = key.RegistrationKey,
        }))).StatusCode);
    }

    [Fact]
    public async Task Client_attaches_refreshes_its_session_reads_status_and_detaches()
    {
        server.ResetAttachRateLimit();
        var seeded = server.Seed();
        var token = await server.LoginAsync(seeded);
        var hub = await server.BindAsync(seeded, token, "alpha");
        var key = await server.Client.CreateClientRegistrationKeyAsync(new CreateClientRegistrationKeyRequest
        {
            IdSubscription = seeded.IdSubscription,
            HubInstanceId = hub.HubInstanceId,
        }, token);

        var attached = await server.Client.AttachClientAsync(new AttachClientRequest
        {
            Fingerprint = ServerFixture.ClientFingerprint("pc1"),
            RegistrationKey = key.RegistrationKey,
        });
        // The session store wraps the attach response. GetStatusAsync checks the returned
        // assertion before storing it.
        var store = new LicensingSessionStore(server.Client, new LicenseAssertionVerifier());
        store.Load(attached);
        var status = await store.GetStatusAsync();
        Assert.True(status.SubscriptionValid);
        Assert.Equal(seeded.IdSubscription, store.LicenseAssertion!.IdSubscription);
        // Refreshing needs the machine's signature: the correct one yields a new token, and a
        // wrong one answers 401.
        var refreshed = await server.Client.RefreshMachineSessionAsync(attached.MachineId, attached.MachineSignature);
        Assert.Equal(401, (await Assert.ThrowsAsync<LicensingClientException>(
            () => server.Client.RefreshMachineSessionAsync(attached.MachineId, "wrong"))).StatusCode);
        var (_, heartbeat) = await server.SendRawAsync<bool>(HttpMethod.Get, "/heartbeat", refreshed.MachineToken);
        Assert.True(heartbeat!.ResponseData);

        // Posting to this route with the hub's attach token attaches a second machine. The raw
        // call is used so the signed envelope can be read directly.
        var (aliasStatus, alias) = await server.SendRawAsync<SignedResponse<AttachClientResponse>>(HttpMethod.Post,
            "/licensing/activations", null, new AttachClientRequest
            {
                Fingerprint = ServerFixture.ClientFingerprint("pc2"),
                LicenseAttachToken = hub.LicenseAttachToken,
            });
        Assert.Equal(HttpStatusCode.OK, aliasStatus);
        var second = alias!.ResponseData!.Payload!;
        var clients = await server.Client.ListClientsAsync(seeded.IdSubscription, token);
        Assert.Equal(new[] { attached.IdEndpoint, second.IdEndpoint }.Order(), clients.Select(c => c.IdEndpoint).Order());
        Assert.All(clients, c => Assert.Equal(hub.HubInstanceId, c.HubInstanceId));

        // A machine token may detach only its own endpoint; detaching another machine's endpoint
        // answers 401. The user token can detach any endpoint of the subscription.
        Assert.Equal(401, (await Assert.ThrowsAsync<LicensingClientException>(
            () => server.Client.DetachClientAsync(second.IdEndpoint, machineAuthToken: attached.MachineToken))).StatusCode);
        await server.Client.DetachClientAsync(attached.IdEndpoint, machineAuthToken: refreshed.MachineToken);
        await server.Client.DetachClientAsync(second.IdEndpoint, userAuthToken: token);
        Assert.Empty(await server.Client.ListClientsAsync(seeded.IdSubscription, token));
        // Once its endpoint is detached, the refreshed machine token is rejected with 401.
        Assert.Equal(401, (await Assert.ThrowsAsync<LicensingClientException>(() => server.Client.GetLicenseStatusAsync(refreshed.MachineToken))).StatusCode);
    }

    [Fact]
    public async Task Attach_enforces_seats_grant_uses_product_kind_and_the_rate_limit()
    {
        server.ResetAttachRateLimit();
        // Two device seats: pc1 and pc2 fill them, so pc3 is refused.
        var seeded = server.Seed(deviceLicenses: 2);
        var token = await server.LoginAsync(seeded);
        var hub = await server.BindAsync(seeded, token, "alpha");
        var key = await server.Client.CreateClientRegistrationKeyAsync(new CreateClientRegistrationKeyRequest
        {
            IdSubscription = seeded.IdSubscription,
            HubInstanceId = hub.HubInstanceId,
        }, token);
        Task<AttachClientResponse> Attach(string name, string? registrationKey = null) => server.Client.AttachClientAsync(new AttachClientRequest
        {
            Fingerprint = ServerFixture.ClientFingerprint(name),
            RegistrationKey = registrationKey,
            LicenseAttachToken = registrationKey is null ? hub.LicenseAttachToken : null,
        });

        var first = await Attach("pc1", key.RegistrationKey);
        // Reattaching the same fingerprint returns the same machine rather than using a second
        // seat. A different machine on the same key answers 409.
        Assert.Equal(first.MachineId, (await Attach("pc1", key.RegistrationKey)).MachineId);
        Assert.Equal(409, (await Assert.ThrowsAsync<LicensingClientException>(() => Attach("pc2", key.RegistrationKey))).StatusCode);
        // Switching pc1 to the hub attach token still finds the existing machine, so only pc2
        // takes the second seat.
        Assert.Equal(first.MachineId, (await Attach("pc1")).MachineId);
        await Attach("pc2");
        Assert.Equal(409, (await Assert.ThrowsAsync<LicensingClientException>(() => Attach("pc3"))).StatusCode);
        Assert.Equal(2, (await server.Client.ListClientsAsync(seeded.IdSubscription, token)).Count);

        // A subscription seeded without client seats refuses any attach with 409.
        var seatless = server.Seed(usesClientSeats: false);
        var seatlessHub = await server.BindAsync(seatless, await server.LoginAsync(seatless), "alpha");
        Assert.Equal(409, (await Assert.ThrowsAsync<LicensingClientException>(() => server.Client.AttachClientAsync(new AttachClientRequest
        {
            Fingerprint = ServerFixture.ClientFingerprint("pc4"),
            LicenseAttachToken = seatlessHub.LicenseAttachToken,
        }))).StatusCode);

        // Setting the stored attempt count to 30 makes the next attach answer 429. The limit is
        // then reset so that later tests in the shared collection can still attach.
        server.Execute("UPDATE licensing_attach_rate_limits SET attempts = 30");
        Assert.Equal(429, (await Assert.ThrowsAsync<LicensingClientException>(() => Attach("pc1"))).StatusCode);
        server.ResetAttachRateLimit();
    }
}
