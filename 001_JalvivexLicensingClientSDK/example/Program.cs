// The calling program's part, in short: a hub signs in, binds itself and keeps its licence
// revalidated; a client device attaches with a registration key and reads its licence status.
// Usage: dotnet run -- <server-url> <email> <password> <product-slug>
using Jalvivex.Licensing.ClientSDK;
using Microsoft.Extensions.DependencyInjection;
using Models;

if (args.Length != 4)
{
    Console.Error.WriteLine("Usage: dotnet run -- <server-url> <email> <password> <product-slug>");
    return 2;
}

var (serverUrl, email, password, productSlug) = (args[0], args[1], args[2], args[3]);
var services = new ServiceCollection()
    .AddLogging()
    .AddLicensingClient(options => options.BaseUrl = serverUrl)
    .AddSingleton<LicensingHubService>()
    .AddSingleton<ILicensingHubBindingRepository, InMemoryLicensingHubBindingRepository>()
    .AddSingleton<IHubLicenseValidationCoordinator, HubLicenseValidationCoordinator>()
    .Configure<HubLicenseValidationOptions>(options => options.HubProductSlugs.Add(productSlug))
    .BuildServiceProvider();
var client = services.GetRequiredService<ILicensingClient>();

try
{
    var login = await client.LoginUserAsync(email, password);
    Console.WriteLine($"Signed in as {email}; session expires {login.ExpiresAt:u}");

    var entitlements = await client.ListEntitlementsAsync(productSlug, login.Token!);
    foreach (var entitlement in entitlements)
        Console.WriteLine($"Entitlement {entitlement.IdSubscription}: hubs {entitlement.ActiveHubCount}/{entitlement.HubLicenses}, " +
                          $"CanBind={entitlement.CanBind} {entitlement.DenialReason}");
    // A hub that is bound already binds again without a new slot, so the first entitlement is used.
    var subscription = entitlements.FirstOrDefault()
                       ?? throw new LicensingClientException($"No subscription of {productSlug} is open to {email}.", 404);

    var hubFingerprint = MachineFingerprintBuilder.ForHub("linux", $"example-hub-{Environment.MachineName}",
        Environment.MachineName, Environment.OSVersion.VersionString);
    var bound = await client.BindHubAsync(new BindLicenseRequest
    {
        IdSubscription = subscription.IdSubscription,
        ProductSlug = productSlug,
        HubFingerprint = hubFingerprint,
    }, login.Token!);
    Console.WriteLine($"Hub bound: {bound.HubInstanceId} (signed response verified)");
    await services.GetRequiredService<ILicensingHubBindingRepository>().UpsertAsync(HubBindingState.FromBindResponse(bound));

    var coordinator = services.GetRequiredService<IHubLicenseValidationCoordinator>();
    await coordinator.RevalidateAllAsync();
    foreach (var status in coordinator.GetStatusSnapshot())
        Console.WriteLine($"Hub status {status.ProductSlug}: {status.Phase}, alert {status.AlertKind} {status.AlertMessage}");

    var key = await client.CreateClientRegistrationKeyAsync(new CreateClientRegistrationKeyRequest
    {
        IdSubscription = bound.IdSubscription,
        HubInstanceId = bound.HubInstanceId,
        Label = "example client",
    }, login.Token!);
    var attached = await client.AttachClientAsync(new AttachClientRequest
    {
        Fingerprint = MachineFingerprintBuilder.ForClient("linux", $"example-client-{Environment.MachineName}",
            Environment.MachineName, Environment.OSVersion.VersionString),
        RegistrationKey = key.RegistrationKey,
    });
    Console.WriteLine($"Client attached: endpoint {attached.IdEndpoint}");

    var session = new LicensingSessionStore(client, services.GetRequiredService<ILicenseAssertionVerifier>());
    session.Load(attached);
    var licence = await session.GetStatusAsync();
    Console.WriteLine($"Client status: SubscriptionValid={licence.SubscriptionValid}, " +
                      $"valid until {licence.LicenseAssertion?.ValidUntil?.ToString("u") ?? "open-ended"}");
    return licence.SubscriptionValid ? 0 : 1;
}
catch (LicensingClientException ex)
{
    Console.Error.WriteLine($"Licensing call failed ({ex.StatusCode}): {ex.Message}");
    return 1;
}
