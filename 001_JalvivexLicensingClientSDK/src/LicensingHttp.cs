using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Models;

namespace Jalvivex.Licensing.ClientSDK;

/// <summary>
/// Sends one API call and unwraps its Response envelope. A failed HTTP status or Success false
/// becomes a LicensingClientException carrying the HTTP status and the server's error code.
/// </summary>
internal static class LicensingHttp
{
    internal static async Task<T> SendAsync<T>(
        HttpClient httpClient,
        HttpMethod method,
        string path,
        LicensingClientOptions options,
        JsonTypeInfo<Response<T>> responseJsonTypeInfo,
        object? request = null,
        JsonTypeInfo? requestJsonTypeInfo = null,
        string? userAuthToken = null,
        AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default)
    {
        using var message = new HttpRequestMessage(method, path);
        if (request is not null && requestJsonTypeInfo is not null)
            message.Content = JsonContent.Create(request, requestJsonTypeInfo);
        // The server reads the session token from the "Auth" header.
        if (!string.IsNullOrEmpty(userAuthToken))
            message.Headers.TryAddWithoutValidation("Auth", userAuthToken);

        using var response = await httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
        Response<T>? envelope = null;
        try
        {
            if (response.Content.Headers.ContentLength != 0)
                envelope = await response.Content.ReadFromJsonAsync(responseJsonTypeInfo, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException) when (!response.IsSuccessStatusCode)
        {
            // A failed call with a body that is not an envelope is reported by its status alone.
        }

        if (!response.IsSuccessStatusCode || envelope is null || !envelope.Success)
        {
            var errorMessage = envelope?.ErrorData?.Message ?? $"Licensing request {path} failed ({(int)response.StatusCode}).";
            throw new LicensingClientException(errorMessage, (int)response.StatusCode, envelope?.ErrorData?.Code);
        }

        return envelope.ResponseData!;
    }
}
