using Models;

namespace Jalvivex.Licensing.ClientSDK;

/// <summary>The hub's calls to the licensing server, made with its hub credential.</summary>
public sealed class LicensingHubService
{
    private readonly ILicensingClient _client;

    public LicensingHubService(ILicensingClient client) => _client = client;

    public Task<ConfirmHubBindingResponse> ConfirmHubBindingAsync(ConfirmHubBindingRequest request,
        CancellationToken cancellationToken = default) =>
        _client.ConfirmHubBindingAsync(request, cancellationToken);

    public Task<ConfirmHubBindingBatchResponse> ConfirmHubBindingsBatchAsync(IReadOnlyList<ConfirmHubBindingRequest> requests,
        CancellationToken cancellationToken = default) =>
        _client.ConfirmHubBindingsBatchAsync(new ConfirmHubBindingBatchRequest { Items = requests.ToList() }, cancellationToken);
}
