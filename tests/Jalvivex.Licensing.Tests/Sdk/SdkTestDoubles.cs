/*
 * Test doubles for the SDK tests: a clock that moves only when told to, and a licensing client
 * that records each call and answers through swappable delegates. A test assigns the delegates it
 * needs, runs the code under test, then inspects the call lists. Members that no test uses throw,
 * so an unexpected call fails loudly.
 */
using Jalvivex.Licensing.ClientSDK;
using Models;

namespace Jalvivex.Licensing.Tests.Sdk;

/// <summary>A clock the test moves by hand.</summary>
internal sealed class FakeTime(DateTime utcNow) : TimeProvider
{
    /// <summary>
    /// Starts at the value passed to the constructor and changes only through Advance.
    /// </summary>
    public DateTime UtcNow { get; private set; } = utcNow;

    /// <summary>
    /// The offset is always zero, matching the UTC DateTime the tests pass in.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => new(UtcNow, TimeSpan.Zero);

    public void Advance(TimeSpan by) => UtcNow += by;
}

/// <summary>Records the calls the SDK makes and answers with the configured results.</summary>
internal sealed class FakeLicensingClient : ILicensingClient
{
    /// <summary>
    /// Confirm succeeds by default. Batch, Refresh and Status throw until a test assigns them, so
    /// any use a test did not script fails that test.
    /// </summary>
    public Func<ConfirmHubBindingRequest, ConfirmHubBindingResponse> Confirm { get; set; } =
        _ => new ConfirmHubBindingResponse { Succeeded = true };
    public Func<ConfirmHubBindingBatchRequest, ConfirmHubBindingBatchResponse> Batch { get; set; } =
        _ => throw new InvalidOperationException("Batch confirm not configured.");
    public Func<LoginMachineResponse> Refresh { get; set; } =
        () => throw new InvalidOperationException("Machine session refresh not configured.");
    public Func<LicenseStatusResponse> Status { get; set; } =
        () => throw new InvalidOperationException("License status not configured.");

    /// <summary>
    /// The call lists grow in call order and are never cleared; tests assert on their counts and
    /// contents.
    /// </summary>
    public List<ConfirmHubBindingRequest> ConfirmCalls { get; } = new();
    public List<ConfirmHubBindingBatchRequest> BatchCalls { get; } = new();
    public List<(string MachineId, string MachineSignature)> RefreshCalls { get; } = new();
    public List<string> StatusCalls { get; } = new();

    /// <summary>
    /// The request is recorded before the delegate runs, so calls whose delegate throws are counted
    /// as well. The exception is raised inside the method instead of arriving as a faulted task,
    /// and an awaiting caller sees it either way.
    /// </summary>
    public Task<ConfirmHubBindingResponse> ConfirmHubBindingAsync(ConfirmHubBindingRequest request, CancellationToken ct = default)
    {
        ConfirmCalls.Add(request);
        return Task.FromResult(Confirm(request));
    }

    public Task<ConfirmHubBindingBatchResponse> ConfirmHubBindingsBatchAsync(ConfirmHubBindingBatchRequest request, CancellationToken ct = default)
    {
        BatchCalls.Add(request);
        return Task.FromResult(Batch(request));
    }

    public Task<LoginMachineResponse> RefreshMachineSessionAsync(string machineId, string machineSignature, CancellationToken ct = default)
    {
        RefreshCalls.Add((machineId, machineSignature));
        return Task.FromResult(Refresh());
    }

    /// <summary>
    /// The token is recorded as given, which lets a test see which machine token the store used.
    /// </summary>
    public Task<LicenseStatusResponse> GetLicenseStatusAsync(string machineAuthToken, CancellationToken ct = default)
    {
        StatusCalls.Add(machineAuthToken);
        return Task.FromResult(Status());
    }

    /// <summary>
    /// None of these members are used by the SDK tests, so each one throws NotSupportedException.
    /// </summary>
    public Task<LoginUserResponse> LoginUserAsync(string email, string password, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<LicenseEntitlementResponse>> ListEntitlementsAsync(string productSlug, string userAuthToken, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<BindLicenseResponse> BindHubAsync(BindLicenseRequest request, string userAuthToken, AuthInfo? authInfo = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task ReleaseHubBindingAsync(ReleaseHubBindingRequest request, string userAuthToken, AuthInfo? authInfo = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task ReleaseHubBindingAsHubAsync(ReleaseHubBindingAsHubRequest request, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<BindLicenseResponse> TransferHubBindingAsync(TransferHubBindingRequest request, string userAuthToken, AuthInfo? authInfo = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<HubBindingsResponse> ListHubBindingsAsync(Guid idSubscription, string userAuthToken, AuthInfo? authInfo = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<RotateLicenseAttachTokenResponse> RotateLicenseAttachTokenAsync(RotateLicenseAttachTokenRequest request, string userAuthToken, AuthInfo? authInfo = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<CreateClientRegistrationKeyResponse> CreateClientRegistrationKeyAsync(CreateClientRegistrationKeyRequest request, string userAuthToken, AuthInfo? authInfo = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<ClientAttachGrantListItemResponse>> ListAttachGrantsAsync(Guid idSubscription, string userAuthToken, AuthInfo? authInfo = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task RevokeAttachGrantAsync(Guid grantId, string userAuthToken, AuthInfo? authInfo = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<AttachClientResponse> AttachClientAsync(AttachClientRequest request, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<ClientEndpointListItemResponse>> ListClientsAsync(Guid idSubscription, string userAuthToken, AuthInfo? authInfo = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task DetachClientAsync(Guid idEndpoint, string? userAuthToken = null, string? machineAuthToken = null, AuthInfo? authInfo = null, CancellationToken ct = default) => throw new NotSupportedException();
}
