/*
 * Tests the server host from the outside. One test launches the built server assembly as a child
 * process. It checks that the process exits with code 1 and a startup error when
 * LICENSING_SMTP_HOST is null. It then relaunches with a host set and polls until the root answers
 * with a redirect. The other tests use the shared in-process fixture to check the web shell's
 * redirects and headers, and that the old endpoint-credential route answers 410 Gone with a
 * pointer to the attach route.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Models;

namespace Jalvivex.Licensing.Tests.Server;

[Collection("server")]
public sealed class HostTests(ServerFixture server)
{
    [Fact]
    public async Task Main_refuses_a_bad_setting_and_otherwise_serves_on_ASPNETCORE_URLS()
    {
        // Port 0 makes the OS pick a free loopback port. The listener is stopped right after
        // reading the port, so the child server can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The SMTP host is null on purpose, so the first launch fails startup validation. Every
        // other setting is already valid for the second launch.
        var settings = new Dictionary<string, string?>
        {
            ["ASPNETCORE_ENVIRONMENT"] = "Development",
            ["ASPNETCORE_URLS"] = $"http://127.0.0.1:{port}",
            ["DBMS_CONNECTION"] = ServerFixture.ConnectionString,
            ["LICENSING_MASTER_SECRET"] = ServerFixture.MasterSecret,
            ["LICENSING_SMTP_HOST"] = null,
            ["LICENSING_SMTP_FROM"] = "licensing@example.test",
            ["LICENSING_PUBLIC_BASE_URL"] = $"http://127.0.0.1:{port}",
        };

        using (var failed = StartServer(settings))
        {
            // Standard error is read to the end before waiting for exit, so the child never blocks
            // on a full error pipe while the test waits for it.
            var error = await failed.StandardError.ReadToEndAsync();
            await failed.WaitForExitAsync();
            Assert.Equal(1, failed.ExitCode);
            Assert.Contains("[Licensing] Startup failed: LICENSING_SMTP_HOST is required", error);
        }

        // Only the SMTP host changes, so the second launch passes validation with otherwise
        // identical settings.
        settings["LICENSING_SMTP_HOST"] = "127.0.0.1";
        using var started = StartServer(settings);
        try
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            HttpResponseMessage? answer = null;
            // The server needs time to start listening. Connection failures are retried up to 100
            // times with a 200 ms pause, about 20 seconds in all. A null answer after that makes
            // the status assertion fail.
            for (var attempt = 0; attempt < 100 && answer is null; attempt++)
            {
                try { answer = await http.GetAsync($"http://127.0.0.1:{port}/"); }
                catch (HttpRequestException) { await Task.Delay(200); }
            }

            // The client does not follow redirects, so the 302 from "/" itself is observed.
            Assert.Equal(HttpStatusCode.Redirect, answer?.StatusCode);
        }
        finally
        {
            // The server runs until stopped, so the whole process tree is killed in finally, even
            // when an assertion failed.
            started.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task Web_shell_redirects_and_sets_robots_and_no_cache_headers()
    {
        // The root redirects to the portal page and already carries the no-index header on the
        // redirect response.
        var root = await server.Http.GetAsync("/");
        Assert.Equal("/portal/index.html", root.Headers.Location?.OriginalString);
        Assert.Equal("noindex, nofollow, noarchive", root.Headers.GetValues("X-Robots-Tag").Single());

        // A query string on /portal is carried over to the redirect target.
        var portal = await server.Http.GetAsync("/portal?ref=mail");
        Assert.Equal("/portal/index.html?ref=mail", portal.Headers.Location?.OriginalString);

        var openApi = await server.Http.GetAsync("/openapi");
        Assert.Equal("/swagger/v1/swagger.json", openApi.Headers.Location?.OriginalString);
        // The generated OpenAPI document must list the batch confirm route.
        Assert.Contains("/licensing/bindings/confirm-batch", await server.Http.GetStringAsync("/swagger/v1/swagger.json"));

        var page = await server.Http.GetAsync("/portal/index.html");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        // The portal page itself is served with no-store caching and the robots header.
        Assert.True(page.Headers.CacheControl?.NoStore);
        Assert.True(page.Headers.Contains("X-Robots-Tag"));
    }

    [Fact]
    public async Task Endpoint_credentials_route_is_gone_and_points_to_attach()
    {
        var seeded = server.Seed();
        var token = await server.LoginAsync(seeded);

        // An empty JSON object is posted with a valid session, so the 410 comes from the route
        // itself and not from missing authentication or body.
        var (status, body) = await server.SendRawAsync<CreateEndpointCredentialResponse>(HttpMethod.Post,
            "/endpoints/credentials", token, new { });

        Assert.Equal(HttpStatusCode.Gone, status);
        Assert.Contains("/licensing/clients/attach", body!.ErrorData!.Message);
    }

    private static Process StartServer(IDictionary<string, string?> settings)
    {
        // The server assembly sits beside the test output and is run through the dotnet host.
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Jalvivex.Licensing.Server.dll"))
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        // These settings are layered over the environment the test process passes on to the child.
        foreach (var (name, value) in settings)
            start.Environment[name] = value;
        var process = Process.Start(start)!;
        // Standard output is drained into an empty handler, so the child cannot block on a full
        // output pipe. Standard error is left for the caller to read.
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        return process;
    }
}
