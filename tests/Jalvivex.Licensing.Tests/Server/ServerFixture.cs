/*
 * Shared fixture for the "server" collection. It builds the licensing web app in-process once, on
 * a random loopback port over a PostgreSQL test database, and exposes both the SDK client and a
 * raw HttpClient to it. It also offers helpers to seed a product, subscription and user by direct
 * SQL, log in, bind hubs, send raw requests, and connect from a second loopback address.
 * InitializeAsync must complete before any helper is used, because they rely on _data, Client and
 * Http. All tests share one database and one app, so Seed gives every call unique ids and names
 * instead of cleaning up.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Jalvivex.Licensing.ClientSDK;
using Jalvivex.Licensing.Server.Host;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Npgsql;

namespace Jalvivex.Licensing.Tests.Server;

/// <summary>
/// Every test class marked [Collection("server")] shares one ServerFixture instance, and xUnit runs
/// the tests of one collection one after another.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>
{
}

/// <summary>A user with access to one subscription of a fresh product, inserted by the test's own SQL.</summary>
public sealed record SeededLicense(Guid IdUser, string Email, string Password, Guid IdProduct, string ProductSlug, Guid IdSubscription);

/// <summary>
/// The app as LicensingWebApplication.Build makes it, on 127.0.0.1 over the test database, with the
/// SDK's real client registered by AddLicensingClient.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Set as an environment variable for the in-process app and also passed to the child server in
    /// HostTests.
    /// </summary>
    public const string MasterSecret = "test-master-secret-0123456789abcdef";

    /// <summary>
    /// LICENSING_TEST_DB overrides the default local connection string.
    /// </summary>
    public static readonly string ConnectionString = Environment.GetEnvironmentVariable("LICENSING_TEST_DB")
        ?? "Host=127.0.0.1;Port=5432;Username=licensing;Password=licensing;Database=licensing_tests";

    /// <summary>
    /// Data source the fixture uses for its own seeding SQL, separate from the app's database
    /// access.
    /// </summary>
    private NpgsqlDataSource _data = null!;
    private WebApplication _app = null!;

    public string BaseUrl { get; private set; } = string.Empty;
    public ILicensingClient Client { get; private set; } = null!;
    public HttpClient Http { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // The environment variables are process-wide and are set before Build, so the app reads
        // them during construction.
        Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "Testing");
        Environment.SetEnvironmentVariable(MasterSecretConfiguration.MasterSecretEnv, MasterSecret);
        LicensingProgram.DBAccess.OpenConnection(ConnectionString);
        _data = NpgsqlDataSource.Create(ConnectionString);
        // Port 0 lets Kestrel choose a free port. The actual address is only known after
        // StartAsync and is read from the server's address feature.
        _app = LicensingWebApplication.Build(configureWebHost: web => web.UseUrls("http://127.0.0.1:0"));
        await _app.StartAsync();
        BaseUrl = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // The SDK client is resolved from its own service collection, the same way
        // AddLicensingClient registers it for consumers, and points at the live base URL.
        Client = new ServiceCollection()
            .AddLicensingClient(options => options.BaseUrl = BaseUrl)
            .BuildServiceProvider()
            .GetRequiredService<ILicensingClient>();
        // Redirects are not followed, so tests can assert on status and Location.
        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(BaseUrl) };
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        await _data.DisposeAsync();
    }

    public SeededLicense Seed(int hubLicenses = 2, int deviceLicenses = 5, bool usesClientSeats = true,
        DateTime? endDate = null, int suspensionStatus = 0, int? revalidationMode = null)
    {
        // Twelve hex characters of a new GUID make the email, password and slug unique for each
        // call.
        var tag = Guid.NewGuid().ToString("N")[..12];
        var seeded = new SeededLicense(Guid.NewGuid(), $"user-{tag}@example.test", "Secret-" + tag, Guid.NewGuid(),
            "product-" + tag, Guid.NewGuid());
        // The start date is a day in the past, so the subscription is already running.
        var start = DateTime.UtcNow.AddDays(-1);
        Execute("INSERT INTO products (id, slug, name, uses_client_seats) VALUES (@p0, @p1, @p2, @p3)",
            seeded.IdProduct, seeded.ProductSlug, "Product " + tag, usesClientSeats);
        // @p3 and @p4 are reused for the licence start and end dates. A null endDate is stored as
        // NULL, while user_licenses and license_level are fixed.
        Execute("""
            INSERT INTO subscriptions (id, id_product, name, start_date, end_date, suspension_status, license_level,
                user_licenses, device_licenses, hub_licenses, license_start_date, license_end_date)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, 'standard', 1, @p6, @p7, @p3, @p4)
            """,
            seeded.IdSubscription, seeded.IdProduct, "Licence " + tag, start,
            (object?)endDate ?? DBNull.Value, suspensionStatus, deviceLicenses, hubLicenses);
        // The password is hashed inside PostgreSQL with crypt and a bcrypt salt, so login checks
        // against a real hash.
        Execute("INSERT INTO users (id, email, password_hash) VALUES (@p0, @p1, crypt(@p2, gen_salt('bf')))",
            seeded.IdUser, seeded.Email, seeded.Password);
        Execute("INSERT INTO user_access (id_user, id_subscription, access_level) VALUES (@p0, @p1, 1)",
            seeded.IdUser, seeded.IdSubscription);
        // A hub licence policy row is inserted only when a revalidation mode is given.
        if (revalidationMode is not null)
            Execute("INSERT INTO product_hub_license_policies (id_product, revalidation_mode) VALUES (@p0, @p1)",
                seeded.IdProduct, revalidationMode.Value);
        return seeded;
    }

    public void Execute(string sql, params object?[] values)
    {
        using var command = _data.CreateCommand(sql);
        // Values bind positionally to @p0, @p1 and so on, with null values sent as DBNull.
        for (var i = 0; i < values.Length; i++)
            command.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>Attach attempts from 127.0.0.1 share one rate-limit bucket; tests start it empty.</summary>
    public void ResetAttachRateLimit() => Execute("DELETE FROM licensing_attach_rate_limits");

    public async Task<string> LoginAsync(SeededLicense seeded) =>
        (await Client.LoginUserAsync(seeded.Email, seeded.Password)).Token!;

    /// <summary>
    /// A given name always yields the same fingerprint, so binding the same name twice counts as a
    /// rebind of the same hub.
    /// </summary>
    public static MachineFingerprintDto HubFingerprint(string name) =>
        MachineFingerprintBuilder.ForHub("linux", "install-" + name, "host-" + name, "debian-12");

    public static MachineFingerprintDto ClientFingerprint(string name) =>
        MachineFingerprintBuilder.ForClient("linux", "client-" + name, "pc-" + name, "debian-12");

    public Task<BindLicenseResponse> BindAsync(SeededLicense seeded, string token, string hubName) =>
        Client.BindHubAsync(new BindLicenseRequest
        {
            IdSubscription = seeded.IdSubscription,
            ProductSlug = seeded.ProductSlug,
            HubFingerprint = HubFingerprint(hubName),
        }, token);

    /// <summary>A raw call with the Auth header, for status codes and routes the SDK does not expose.</summary>
    public async Task<(HttpStatusCode Status, Response<T>? Body)> SendRawAsync<T>(HttpMethod method, string path,
        string? token = null, object? body = null, HttpClient? http = null)
    {
        // The session token goes in a header named "Auth".
        using var request = new HttpRequestMessage(method, path);
        if (token is not null)
            request.Headers.Add("Auth", token);
        if (body is not null)
            request.Content = JsonContent.Create(body);
        using var response = await (http ?? Http).SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body gives null. Otherwise the text is parsed with the web serializer defaults,
        // which use camelCase and case-insensitive names.
        return (response.StatusCode, text.Length == 0 ? null
            : System.Text.Json.JsonSerializer.Deserialize<Response<T>>(text, System.Text.Json.JsonSerializerOptions.Web));
    }

    /// <summary>An HttpClient whose connections leave from another loopback address (127.0.0.2).</summary>
    public HttpClient HttpFromOtherAddress() => new(new SocketsHttpHandler
    {
        ConnectCallback = async (context, cancellationToken) =>
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
            await socket.ConnectAsync(context.DnsEndPoint, cancellationToken);
            return new NetworkStream(socket, ownsSocket: true);
        },
    }) { BaseAddress = new Uri(BaseUrl) };
}
