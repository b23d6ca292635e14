/*
 * Declares the asynchronous calls a caller makes against the licensing service: user login,
 * listing entitlements, binding hubs to licenses and confirming, releasing or transferring those
 * bindings, rotating attach tokens, creating registration keys, managing attach grants, attaching
 * and detaching clients, and reading license status. Many calls take a user auth token and an
 * optional AuthInfo. The confirm, hub-side release and attach calls take only their request
 * object. Status and session refresh work from machine credentials, and every method takes a
 * cancellation token that defaults to none.
 */
using Models;

namespace Jalvivex.Licensing.ClientSDK;

public interface ILicensingClient
{
    Task<LoginUserResponse> LoginUserAsync(string email, string password, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LicenseEntitlementResponse>> ListEntitlementsAsync(string productSlug, string userAuthToken,
        CancellationToken cancellationToken = default);

    Task<BindLicenseResponse> BindHubAsync(BindLicenseRequest request, string userAuthToken,
        AuthInfo? authInfo = null, CancellationToken cancellationToken = default);

    Task<ConfirmHubBindingResponse> ConfirmHubBindingAsync(ConfirmHubBindingRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Batch form of ConfirmHubBindingAsync, taking one request object and returning one combined
    /// response.
    /// </summary>
    Task<ConfirmHubBindingBatchResponse> ConfirmHubBindingsBatchAsync(ConfirmHubBindingBatchRequest request,
        CancellationToken cancellationToken = default);

    Task ReleaseHubBindingAsync(ReleaseHubBindingRequest request, string userAuthToken,
        AuthInfo? authInfo = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike ReleaseHubBindingAsync, this release takes no user token or AuthInfo, only the
    /// request.
    /// </summary>
    Task ReleaseHubBindingAsHubAsync(ReleaseHubBindingAsHubRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the same response type as BindHubAsync.
    /// </summary>
    Task<BindLicenseResponse> TransferHubBindingAsync(TransferHubBindingRequest request, string userAuthToken,
        AuthInfo? authInfo = null, CancellationToken cancellationToken = default);

    Task<HubBindingsResponse> ListHubBindingsAsync(Guid idSubscription, string userAuthToken, AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default);

    Task<RotateLicenseAttachTokenResponse> RotateLicenseAttachTokenAsync(RotateLicenseAttachTokenRequest request,
        string userAuthToken, AuthInfo? authInfo = null, CancellationToken cancellationToken = default);

    Task<CreateClientRegistrationKeyResponse> CreateClientRegistrationKeyAsync(CreateClientRegistrationKeyRequest request,
        string userAuthToken, AuthInfo? authInfo = null, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ClientAttachGrantListItemResponse>> ListAttachGrantsAsync(Guid idSubscription, string userAuthToken,
        AuthInfo? authInfo = null, CancellationToken cancellationToken = default);

    Task RevokeAttachGrantAsync(Guid grantId, string userAuthToken, AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default);

    Task<AttachClientResponse> AttachClientAsync(AttachClientRequest request,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ClientEndpointListItemResponse>> ListClientsAsync(Guid idSubscription, string userAuthToken,
        AuthInfo? authInfo = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both tokens default to null so a caller can pass either a user token or a machine token; the
    /// signature itself does not require that either one is given.
    /// </summary>
    Task DetachClientAsync(Guid idEndpoint, string? userAuthToken = null, string? machineAuthToken = null,
        AuthInfo? authInfo = null, CancellationToken cancellationToken = default);

    Task<LicenseStatusResponse> GetLicenseStatusAsync(string machineAuthToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a machine id and signature rather than a token, and returns a LoginMachineResponse.
    /// </summary>
    Task<LoginMachineResponse> RefreshMachineSessionAsync(string machineId, string machineSignature,
        CancellationToken cancellationToken = default);
}
