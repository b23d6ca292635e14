/*
 * Registers the licensing client for dependency injection: the supplied delegate configures
 * LicensingClientOptions, a named HttpClient reads its base address, timeout and certificate
 * handling from those options, and the verifier and client services are added.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Jalvivex.Licensing.ClientSDK;

public static class ServiceCollectionExtensions
{
    public const string HttpClientName = "Jalvivex.Licensing.ClientSDK";

    public static IServiceCollection AddLicensingClient(this IServiceCollection services,
        Action<LicensingClientOptions> configure)
    {
        services.AddOptions<LicensingClientOptions>().Configure(configure);
        services.AddHttpClient(HttpClientName, (sp, client) =>
            {
                var opts = sp.GetRequiredService<IOptions<LicensingClientOptions>>().Value;
                // Options are validated here, when the named client is configured, rather than at
                // registration.
                opts.Validate();
                client.BaseAddress = new Uri(opts.BaseUrl.TrimEnd('/') + "/");
                client.Timeout = opts.RequestTimeout;
            })
            .ConfigurePrimaryHttpMessageHandler(sp =>
            {
                var opts = sp.GetRequiredService<IOptions<LicensingClientOptions>>().Value;
                var handler = new HttpClientHandler();
                if (opts.AllowInsecureCertificates)
                    handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                return handler;
            });
        services.AddSingleton<ILicenseAssertionVerifier, LicenseAssertionVerifier>();
        services.AddTransient<ILicensingClient, LicensingClient>();
        return services;
    }
}
