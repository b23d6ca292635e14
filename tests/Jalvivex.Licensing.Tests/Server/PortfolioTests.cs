/*
 * Checks the signed-in user's aggregate views: the portfolio summary and statuses, the hub and
 * client listings, and the audit list with its limit and authentication rules. The data comes from
 * seeded rows plus one hub bind and one client attach made through the SDK.
 */
using System.Net;
using Models;

namespace Jalvivex.Licensing.Tests.Server;

[Collection("server")]
public sealed class PortfolioTests(ServerFixture server)
{
    [Fact]
    public async Task Portfolio_hubs_and_clients_views_summarise_every_accessible_subscription()
    {
        // Attach attempts from loopback share one rate-limit bucket, so it is cleared before this
        // test attaches a client.
        server.ResetAttachRateLimit();
        var seeded = server.Seed();
        var expiring = server.Seed(endDate: DateTime.UtcNow.AddDays(10));
        // The seeded user is also granted access to the second subscription, so the views cover
        // two subscriptions.
        server.Execute("INSERT INTO user_access (id_user, id_subscription) VALUES (@p0, @p1)", seeded.IdUser, expiring.IdSubscription);
        var token = await server.LoginAsync(seeded);
        var hub = await server.BindAsync(seeded, token, "alpha");
        var client = await server.Client.AttachClientAsync(new AttachClientRequest
        {
            Fingerprint = ServerFixture.ClientFingerprint("pc1"),
            LicenseAttachToken = hub.LicenseAttachToken,
        });

        var portfolio = (await server.SendRawAsync<LicensingPortfolioResponse>(HttpMethod.Get, "/licensing/portfolio", token)).Body!.ResponseData!;
        // The expected counts are 2 licences, 1 in use (the subscription with the bound hub), 1
        // available, and 1 expiring soon (the one ending in 10 days).
        Assert.Equal((2, 1, 1, 1), (portfolio.Summary.TotalLicenses, portfolio.Summary.InUseCount,
            portfolio.Summary.AvailableCount, portfolio.Summary.ExpiringSoonCount));
        Assert.Equal("Active", portfolio.Licenses.Single(l => l.IdSubscription == seeded.IdSubscription).Status);
        Assert.Equal("ExpiringSoon", portfolio.Licenses.Single(l => l.IdSubscription == expiring.IdSubscription).Status);

        var hubs = (await server.SendRawAsync<List<LicensingHubPortfolioItemResponse>>(HttpMethod.Get, "/licensing/hubs", token)).Body!.ResponseData!;
        // The single hub lists one client, the pc1 attached through its attach token.
        Assert.Equal((hub.HubInstanceId, 1), (Assert.Single(hubs).HubInstanceId, hubs[0].ClientsOnHub));
        var clients = (await server.SendRawAsync<List<LicensingClientPortfolioItemResponse>>(HttpMethod.Get, "/licensing/clients-portfolio", token)).Body!.ResponseData!;
        Assert.Equal((client.IdEndpoint, seeded.ProductSlug), (Assert.Single(clients).IdEndpoint, clients[0].ProductSlug));
    }

    [Fact]
    public async Task Audit_lists_recent_events_within_its_limit()
    {
        var seeded = server.Seed(hubLicenses: 1);
        var token = await server.LoginAsync(seeded);
        await server.BindAsync(seeded, token, "alpha");
        // The second bind exceeds the one-licence quota and fails. Both the successful and the
        // refused attempt happen before reading the audit.
        await Assert.ThrowsAnyAsync<Exception>(() => server.BindAsync(seeded, token, "beta"));
        var path = $"/licensing/audit?idSubscription={seeded.IdSubscription}";

        var all = (await server.SendRawAsync<LicensingAuditListResponse>(HttpMethod.Get, path + "&limit=50", token)).Body!.ResponseData!.Items;
        // The hub.bind entry records the acting user's email and the loopback caller address.
        Assert.Contains(all, item => item.Operation == "hub.bind" && item.UserEmail == seeded.Email && item.ClientIpAddress == "127.0.0.1");
        var limited = (await server.SendRawAsync<LicensingAuditListResponse>(HttpMethod.Get, path + "&limit=1", token)).Body!.ResponseData!.Items;
        Assert.Single(limited);
        // A limit of 201 is refused with 400, while 50 and 1 are accepted.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.SendRawAsync<LicensingAuditListResponse>(HttpMethod.Get, path + "&limit=201", token)).Status);
        // Without a token the audit route answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.SendRawAsync<LicensingAuditListResponse>(HttpMethod.Get, path + "&limit=50")).Status);
    }
}
