namespace Jalvivex.Licensing.ClientSDK;

public sealed class LicensingClientOptions
{
    /// <summary>Absolute URL of the licensing server, e.g. https://licensing.example/.</summary>
    public string BaseUrl { get; set; } = string.Empty;

    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Accepts any server certificate; for local development only.</summary>
    public bool AllowInsecureCertificates { get; set; }

    public void Validate()
    {
        if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new InvalidOperationException("LicensingClientOptions.BaseUrl must be an absolute http(s) URL.");
        if (RequestTimeout <= TimeSpan.Zero)
            throw new InvalidOperationException("LicensingClientOptions.RequestTimeout must be positive.");
    }
}
