/*
 * Wraps a remote licensing API. Each public method checks its arguments, then passes an HTTP
 * method, a relative path, the options, JSON type info for the response and request, and an
 * optional token and AuthInfo to LicensingHttp.SendAsync. Binding confirmation, hub binding and
 * client attach responses arrive as signed envelopes, and WrapAndVerifyAsync checks them before
 * their payload is returned. The two login-style calls also turn a response that deserialized but
 * reports failure into a 401 LicensingClientException. The only state shared between calls is the
 * HttpClient and the options set in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Models;
using Microsoft.Extensions.Options;

namespace Jalvivex.Licensing.ClientSDK;

/// <summary>
/// Implements ILicensingClient. The class is internal, so callers use it through that interface.
/// </summary>
internal sealed class LicensingClient : ILicensingClient
{
    private readonly HttpClient _httpClient;
    private readonly LicensingClientOptions _options;

    public LicensingClient(IHttpClientFactory httpClientFactory, IOptions<LicensingClientOptions> options)
    {
        // The client is made from the factory under ServiceCollectionExtensions.HttpClientName, so
        // it carries whatever that named registration sets up.
        _httpClient = httpClientFactory.CreateClient(ServiceCollectionExtensions.HttpClientName);
        _options = options.Value;
        // The options are validated once here, before any request reads them.
        _options.Validate();
    }

    public async Task<LoginUserResponse> LoginUserAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            throw new ArgumentException("email is required", nameof(email));
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            throw new ArgumentException("password is required", nameof(password));
        }

        // The credentials are posted with no user token and no AuthInfo, which is what the two
        // nulls before the cancellation token mean.
        var loginResponse = await LicensingHttp.SendAsync<LoginUserResponse>(
            _httpClient,
            HttpMethod.Post,
            "auth/sessions",
            _options,
            LicensingClientJsonContext.Default.ResponseLoginUserResponse,
            new LoginUserRequest
            {
                Email = email,
                Password = password
            },
            LicensingRequestJsonContext.Default.LoginUserRequest,
            null,
            null,
            cancellationToken);

        // An HTTP success still counts as a failed login when the body has Success false or a
        // blank Token. Both cases are reported with status 401.
        if (!loginResponse.Success || string.IsNullOrWhiteSpace(loginResponse.Token))
        {
            throw new LicensingClientException("Login failed.", 401);
        }

        return loginResponse;
    }

    public async Task<IReadOnlyList<LicenseEntitlementResponse>> ListEntitlementsAsync(string productSlug, string userAuthToken, CancellationToken cancellationToken = default)
    {
        // The token is checked before the slug, so a call that is missing both reports the token
        // first.
        RequireUserToken(userAuthToken);

        if (string.IsNullOrWhiteSpace(productSlug))
        {
            throw new ArgumentException("productSlug is required", nameof(productSlug));
        }

        // The slug is escaped so it cannot break the query string. For example, "my app&x" is sent
        // as my%20app%26x.
        return await LicensingHttp.SendAsync<List<LicenseEntitlementResponse>>(
            _httpClient,
            HttpMethod.Get,
            $"licensing/entitlements?productSlug={Uri.EscapeDataString(productSlug)}",
            _options,
            LicensingClientJsonContext.Default.ResponseListLicenseEntitlementResponse,
            null,
            null,
            userAuthToken,
            null,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// This method is not async. A bad token throws synchronously from RequireUserToken instead of
    /// failing the returned task.
    /// </summary>
    public Task<BindLicenseResponse> BindHubAsync(BindLicenseRequest request, string userAuthToken, AuthInfo? authInfo = null, CancellationToken cancellationToken = default)
    {
        RequireUserToken(userAuthToken);
        // The binding reply is a SignedResponse, and its signature is checked before
        // BindLicenseResponse reaches the caller.
        return WrapAndVerifyAsync(LicensingHttp.SendAsync<SignedResponse<BindLicenseResponse>>(
            _httpClient,
            HttpMethod.Post,
            "licensing/bindings",
            _options,
            LicensingClientJsonContext.Default.ResponseSignedResponseBindLicenseResponse,
            request,
            LicensingRequestJsonContext.Default.BindLicenseRequest,
            userAuthToken,
            authInfo,
            cancellationToken));
    }

    /// <summary>
    /// No user token is sent. The only local check is that the request is not null.
    /// </summary>
    public async Task<ConfirmHubBindingResponse> ConfirmHubBindingAsync(ConfirmHubBindingRequest request, CancellationToken cancellationToken = default)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // The named arguments let authInfo take its default, so no AuthInfo is sent.
        return await WrapAndVerifyAsync(LicensingHttp.SendAsync<SignedResponse<ConfirmHubBindingResponse>>(
            _httpClient,
            HttpMethod.Post,
            "licensing/bindings/confirm",
            _options,
            LicensingClientJsonContext.Default.ResponseSignedResponseConfirmHubBindingResponse,
            request,
            LicensingRequestJsonContext.Default.ConfirmHubBindingRequest,
            userAuthToken: null,
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Same flow as the single confirmation: no token, a signed envelope, and a verified payload.
    /// </summary>
    public async Task<ConfirmHubBindingBatchResponse> ConfirmHubBindingsBatchAsync(ConfirmHubBindingBatchRequest request, CancellationToken cancellationToken = default)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        return await WrapAndVerifyAsync(LicensingHttp.SendAsync<SignedResponse<ConfirmHubBindingBatchResponse>>(
            _httpClient,
            HttpMethod.Post,
            "licensing/bindings/confirm-batch",
            _options,
            LicensingClientJsonContext.Default.ResponseSignedResponseConfirmHubBindingBatchResponse,
            request,
            LicensingRequestJsonContext.Default.ConfirmHubBindingBatchRequest,
            userAuthToken: null,
            cancellationToken: cancellationToken));
    }

    public async Task ReleaseHubBindingAsync(ReleaseHubBindingRequest request, string userAuthToken, AuthInfo? authInfo = null, CancellationToken cancellationToken = default)
    {
        RequireUserToken(userAuthToken);

        // The reply is read as a bool and then discarded, so the call completes or throws
        // according to SendAsync.
        await LicensingHttp.SendAsync<bool>(
            _httpClient,
            HttpMethod.Post,
            "licensing/bindings/release",
            _options,
            LicensingClientJsonContext.Default.ResponseBoolean,
            request,
            LicensingRequestJsonContext.Default.ReleaseHubBindingRequest,
            userAuthToken,
            authInfo,
            cancellationToken);
    }

    /// <summary>
    /// This is the hub-side release. It sends no user token and only guards against a null request.
    /// </summary>
    public async Task ReleaseHubBindingAsHubAsync(ReleaseHubBindingAsHubRequest request, CancellationToken cancellationToken = default)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        await LicensingHttp.SendAsync<bool>(
            _httpClient,
            HttpMethod.Post,
            "licensing/bindings/release-hub",
            _options,
            LicensingClientJsonContext.Default.ResponseBoolean,
            request,
            LicensingRequestJsonContext.Default.ReleaseHubBindingAsHubRequest,
            userAuthToken: null,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// The reply is read directly as BindLicenseResponse, not as a SignedResponse, so no signature
    /// check happens here.
    /// </summary>
    public Task<BindLicenseResponse> TransferHubBindingAsync(TransferHubBindingRequest request, string userAuthToken, AuthInfo? authInfo = null, CancellationToken cancellationToken = default)
    {
        RequireUserToken(userAuthToken);
        return LicensingHttp.SendAsync<BindLicenseResponse>(
            _httpClient,
            HttpMethod.Post,
            "licensing/bindings/transfer",
            _options,
            LicensingClientJsonContext.Default.ResponseBindLicenseResponse,
            request,
            LicensingRequestJsonContext.Default.TransferHubBindingRequest,
            userAuthToken,
            authInfo,
            cancellationToken);
    }

    public Task<HubBindingsResponse> ListHubBindingsAsync(Guid idSubscription, string userAuthToken, AuthInfo? authInfo = null, CancellationToken cancellationToken = default)
    {
        RequireUserToken(userAuthToken);
        // The D format writes the Guid as 32 hex digits in hyphenated groups, for example
        // 3f2504e0-4f89-11d3-9a0c-0305e82c3301, in the query string.
        return LicensingHttp.SendAsync<HubBindingsResponse>(
            _httpClient,
            HttpMethod.Get,
            $"licensing/bindings?idSubscription={idSubscription:D}",
            _options,
            LicensingClientJsonContext.Default.ResponseHubBindingsResponse,
            request: null,
            requestJsonTypeInfo: null,
            userAuthToken,
            authInfo,
            cancellationToken);
    }

    public Task<RotateLicenseAttachTokenResponse> RotateLicenseAttachTokenAsync(RotateLicenseAttachTokenRequest request, string userAuthToken, AuthInfo? authInfo = null, CancellationToken cancellationToken = default)
    {
        RequireUserToken(userAuthToken);
        // The request is posted as given, together with the user token and the optional AuthInfo.
        return LicensingHttp.SendAsync<RotateLicenseAttachTokenResponse>(
            _httpClient,
            HttpMethod.Post,
            "licensing/bindings/rotate-token",
            _options,
            LicensingClientJsonContext.Default.ResponseRotateLicenseAttachTokenResponse,
            request,
            LicensingRequestJsonContext.Default.RotateLicenseAttachTokenRequest,
            userAuthToken,
            authInfo,
            cancellationToken);
    }

    public Task<CreateClientRegistrationKeyResponse> CreateClientRegistrationKeyAsync(CreateClientRegistrationKeyRequest request, string userAuthToken, AuthInfo? authInfo = null, CancellationToken cancellationToken = default)
    {
        RequireUserToken(userAuthToken);
        // Same flow as the other token-authorized posts. The created key comes back unsigned.
        return LicensingHttp.SendAsync<CreateClientRegistrationKeyResponse>(
            _httpClient,
            HttpMethod.Post,
            "licensing/grants/registration-keys",
            _options,
            LicensingClientJsonContext.Default.ResponseCreateClientRegistrationKeyResponse,
            request,
            LicensingRequestJsonContext.Default.CreateClientRegistrationKeyRequest,
            userAuthToken,
            authInfo,
            cancellationToken);
    }

    public async Task<IReadOnlyList<ClientAttachGrantListItemResponse>> ListAttachGrantsAsync(Guid idSubscription, string userAuthToken, AuthInfo? authInfo = null, CancellationToken cancellationToken = default)
    {
        RequireUserToken(userAuthToken);
        // The deserialized List is returned as IReadOnlyList.
        return await LicensingHttp.SendAsync<List<ClientAttachGrantListItemResponse>>(
            _httpClient,
            HttpMethod.Get,
            $"licensing/grants?idSubscription={idSubscription:D}",
            _options,
            LicensingClientJsonContext.Default.ResponseListClientAttachGrantListItemResponse,
            null,
            null,
            userAuthToken,
            authInfo,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task RevokeAttachGrantAsync(Guid grantId, string userAuthToken, AuthInfo? authInfo = null, CancellationToken cancellationToken = default)
    {
        RequireUserToken(userAuthToken);
        // The grant id is placed in the path, and no body is sent because the request and its type
        // info are null.
        await LicensingHttp.SendAsync<bool>(
            _httpClient,
            HttpMethod.Post,
            $"licensing/grants/{grantId:D}/revoke",
            _options,
            LicensingClientJsonContext.Default.ResponseBoolean,
            null,
            null,
            userAuthToken,
            authInfo,
            cancellationToken);
    }

    /// <summary>
    /// Neither a token nor a null check is applied here. The signed reply is verified before the
    /// payload is returned.
    /// </summary>
    public Task<AttachClientResponse> AttachClientAsync(AttachClientRequest request, CancellationToken cancellationToken = default)
    {
        return WrapAndVerifyAsync(LicensingHttp.SendAsync<SignedResponse<AttachClientResponse>>(
            _httpClient,
            HttpMethod.Post,
            "licensing/clients/attach",
            _options,
            LicensingClientJsonContext.Default.ResponseSignedResponseAttachClientResponse,
            request,
            LicensingRequestJsonContext.Default.AttachClientRequest,
            userAuthToken: null,
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Awaits the HTTP task, runs VerifyOrThrow on the whole envelope, and only then returns
    /// Payload. The ! suppresses the nullable warning and does not check anything.
    /// </summary>
    private static async Task<T> WrapAndVerifyAsync<T>(Task<SignedResponse<T>> task)
    {
        var signed = await task;
        LicensorSignatureVerifier.VerifyOrThrow(signed);
        return signed.Payload!;
    }

    public async Task<IReadOnlyList<ClientEndpointListItemResponse>> ListClientsAsync(Guid idSubscription, string userAuthToken, AuthInfo? authInfo = null, CancellationToken cancellationToken = default)
    {
        RequireUserToken(userAuthToken);
        // The subscription id goes into the query string in D format, as in the bindings list.
        return await LicensingHttp.SendAsync<List<ClientEndpointListItemResponse>>(
            _httpClient,
            HttpMethod.Get,
            $"licensing/clients?idSubscription={idSubscription:D}",
            _options,
            LicensingClientJsonContext.Default.ResponseListClientEndpointListItemResponse,
            null,
            null,
            userAuthToken,
            authInfo,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task DetachClientAsync(Guid idEndpoint, string? userAuthToken = null, string? machineAuthToken = null, AuthInfo? authInfo = null, CancellationToken cancellationToken = default)
    {
        // IsNullOrEmpty is used here, so a whitespace-only token passes, unlike in
        // RequireUserToken.
        if (string.IsNullOrEmpty(userAuthToken) && string.IsNullOrEmpty(machineAuthToken))
        {
            throw new ArgumentException("Either userAuthToken or machineAuthToken is required.");
        }

        // The user token wins when both tokens are given. With an empty user token and a machine
        // token of "m1", "m1" is sent.
        var token = string.IsNullOrEmpty(userAuthToken) ? machineAuthToken! : userAuthToken;
        // The endpoint is removed with an HTTP DELETE on a path that carries its id. Either kind
        // of token goes in the same token slot.
        await LicensingHttp.SendAsync<bool>(
            _httpClient,
            HttpMethod.Delete,
            $"licensing/clients/{idEndpoint:D}",
            _options,
            LicensingClientJsonContext.Default.ResponseBoolean,
            null,
            null,
            token,
            authInfo,
            cancellationToken);
    }

    public Task<LicenseStatusResponse> GetLicenseStatusAsync(string machineAuthToken, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(machineAuthToken))
        {
            throw new ArgumentException("machineAuthToken is required", nameof(machineAuthToken));
        }

        // The machine token goes through the userAuthToken parameter, so it is sent the same way a
        // user token would be.
        return LicensingHttp.SendAsync<LicenseStatusResponse>(
            _httpClient,
            HttpMethod.Get,
            "licensing/status",
            _options,
            LicensingClientJsonContext.Default.ResponseLicenseStatusResponse,
            request: null,
            requestJsonTypeInfo: null,
            userAuthToken: machineAuthToken,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Verifies the machine using its MachineId and MachineSignature,
    /// returning a freshly-issued machine token.
    /// </summary>
    public async Task<LoginMachineResponse> RefreshMachineSessionAsync(
        string machineId,
        string machineSignature,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(machineId))
        {
            throw new ArgumentException("machineId is required", nameof(machineId));
        }

        if (string.IsNullOrWhiteSpace(machineSignature))
        {
            throw new ArgumentException("machineSignature is required", nameof(machineSignature));
        }

        // This is the only request that is built inside an envelope, Request<LoginMachineRequest>.
        // The machine signature travels in its Token field.
        var wrappedRequest = new Request<LoginMachineRequest>
        {
            RequestData = new LoginMachineRequest
            {
                MachineId = machineId,
                Token = machineSignature
            }
        };

        // Like the user login, this sends no token and no AuthInfo.
        var loginResponse = await LicensingHttp.SendAsync<LoginMachineResponse>(
            _httpClient,
            HttpMethod.Post,
            "auth/machine-sessions",
            _options,
            LicensingClientJsonContext.Default.ResponseLoginMachineResponse,
            wrappedRequest,
            LicensingRequestJsonContext.Default.RequestLoginMachineRequest,
            null,
            null,
            cancellationToken);

        // A reply with Success false or a blank MachineToken becomes a 401 exception even when the
        // HTTP call succeeded.
        if (!loginResponse.Success || string.IsNullOrWhiteSpace(loginResponse.MachineToken))
        {
            throw new LicensingClientException("Machine session refresh failed.", 401);
        }

        return loginResponse;
    }

    /// <summary>
    /// Rejects null, empty and whitespace-only tokens. The calls that need a user token run this
    /// check before any request is made.
    /// </summary>
    private static void RequireUserToken(string userAuthToken)
    {
        if (string.IsNullOrWhiteSpace(userAuthToken))
        {
            throw new ArgumentException("userAuthToken is required", nameof(userAuthToken));
        }
    }
}
