namespace Models;

public class LoginUserRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public class LoginUserResponse
{
    public bool Success { get; set; }
    public string? Token { get; set; }
    public string? Signature { get; set; }
    public DateTime ExpiresAt { get; set; }
}

public class LoginMachineRequest
{
    public string MachineId { get; set; } = string.Empty;
    public string? Token { get; set; }
}

public class LoginMachineResponse
{
    public bool Success { get; set; }
    public string? Signature { get; set; }
    public string MachineToken { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
}

public class MachineFingerprintDto
{
    public int SchemaVersion { get; set; }
    public string Platform { get; set; } = string.Empty;
    public string ProductInstanceId { get; set; } = string.Empty;
    public string HostnameHash { get; set; } = string.Empty;
    public string OsVersion { get; set; } = string.Empty;
    public string? CpuIdHash { get; set; }
    public string? BoardIdHash { get; set; }
    public string Kind { get; set; } = string.Empty;
}

public class SubscriptionLicenseDto
{
    public string LicenseLevel { get; set; } = string.Empty;
    public int UserLicenses { get; set; }
    public int DeviceLicenses { get; set; }
    public int HubLicenses { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}

/// <summary>The server's statement of what a subscription allows, with its HMAC in Signature.</summary>
public class LicenseAssertionDto
{
    public Guid IdSubscription { get; set; }
    public Guid IdProduct { get; set; }
    public string ProductSlug { get; set; } = string.Empty;
    public DateTime ValidFrom { get; set; }
    public DateTime? ValidUntil { get; set; }
    public SubscriptionLicenseDto? Entitlements { get; set; }
    public string Signature { get; set; } = string.Empty;
}

public class BindLicenseRequest
{
    public Guid IdSubscription { get; set; }
    public string ProductSlug { get; set; } = string.Empty;
    public MachineFingerprintDto HubFingerprint { get; set; } = new();
}

public class BindLicenseResponse
{
    public Guid IdSubscription { get; set; }
    public string HubInstanceId { get; set; } = string.Empty;
    public string HubInstallId { get; set; } = string.Empty;
    public string LicenseAttachToken { get; set; } = string.Empty;
    public DateTime LicenseAttachTokenExpiresAt { get; set; }
    public string HubCredential { get; set; } = string.Empty;
    public LicenseAssertionDto? LicenseAssertion { get; set; }
    public int DeviceLicenses { get; set; }
    public int AttachedClientCount { get; set; }
    public int HubLicenses { get; set; }
    public int ActiveHubCount { get; set; }
}

public class ConfirmHubBindingRequest
{
    public Guid IdSubscription { get; set; }
    public string HubInstanceId { get; set; } = string.Empty;
    public string HubCredential { get; set; } = string.Empty;
    public LicenseAssertionDto? LicenseAssertion { get; set; }
}

public class ConfirmHubBindingResponse
{
    public bool Succeeded { get; set; }
    public Guid IdProduct { get; set; }
    public string ProductSlug { get; set; } = string.Empty;
    public HubLicenseRevalidationMode RevalidationMode { get; set; }
    public HubLicenseTimingPolicyDto? TimingPolicy { get; set; }
    public HubOfflineLicenseEnvelopeDto? OfflineEnvelope { get; set; }
    public LicenseAssertionDto? LicenseAssertion { get; set; }
}

public class HubOfflineLicenseEnvelopeDto
{
    public string KeyId { get; set; } = string.Empty;
    public Guid IdProduct { get; set; }
    public string ProductSlug { get; set; } = string.Empty;
    public HubLicenseRevalidationMode RevalidationMode { get; set; }
    public HubLicenseTimingPolicyDto? TimingPolicy { get; set; }
    public LicenseAssertionDto? LicenseAssertion { get; set; }
    public DateTime IssuedAtUtc { get; set; }
    public string SignatureAlgorithm { get; set; } = string.Empty;
    public string SignatureBase64 { get; set; } = string.Empty;
}

public class ConfirmHubBindingBatchRequest
{
    public List<ConfirmHubBindingRequest> Items { get; set; } = new();
}

public class ConfirmHubBindingBatchResponse
{
    public List<ConfirmHubBindingBatchItemResponse> Items { get; set; } = new();
}

public class ConfirmHubBindingBatchItemResponse
{
    public Guid IdSubscription { get; set; }
    public bool Succeeded { get; set; }
    public ConfirmHubBindingResponse? Payload { get; set; }
    public ConfirmHubBindingBatchItemErrorDto? Error { get; set; }
}

public class ConfirmHubBindingBatchItemErrorDto
{
    public int StatusCode { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class ReleaseHubBindingRequest
{
    public Guid IdSubscription { get; set; }
    public string HubInstanceId { get; set; } = string.Empty;
}

public class ReleaseHubBindingAsHubRequest
{
    public Guid IdSubscription { get; set; }
    public string HubInstanceId { get; set; } = string.Empty;
    public string HubCredential { get; set; } = string.Empty;
}

public class TransferHubBindingRequest
{
    public Guid IdSubscription { get; set; }
    public string ProductSlug { get; set; } = string.Empty;
    public string? FromHubInstanceId { get; set; }
    public MachineFingerprintDto NewHubFingerprint { get; set; } = new();
}

public class HubBindingListItemResponse
{
    public Guid IdHubBinding { get; set; }
    public string HubInstanceId { get; set; } = string.Empty;
    public string? HubInstallId { get; set; }
    public DateTime BoundAt { get; set; }
    public string? BoundIpAddress { get; set; }
    public DateTime? ReleasedAt { get; set; }
    public int ClientsOnHub { get; set; }
}

public class HubBindingsResponse
{
    public int HubLicenses { get; set; }
    public int ActiveHubCount { get; set; }
    public int RemainingHubSlots { get; set; }
    public int DeviceLicenses { get; set; }
    public int AttachedClientCount { get; set; }
    public List<HubBindingListItemResponse> ActiveBindings { get; set; } = new();
    public List<HubBindingListItemResponse> History { get; set; } = new();
}

public class RotateLicenseAttachTokenRequest
{
    public Guid IdSubscription { get; set; }
    public string HubInstanceId { get; set; } = string.Empty;
}

public class RotateLicenseAttachTokenResponse
{
    public Guid IdSubscription { get; set; }
    public string HubInstanceId { get; set; } = string.Empty;
    public string LicenseAttachToken { get; set; } = string.Empty;
    public DateTime LicenseAttachTokenExpiresAt { get; set; }
}

public class CreateClientRegistrationKeyRequest
{
    public Guid IdSubscription { get; set; }
    public string HubInstanceId { get; set; } = string.Empty;
    public string? Label { get; set; }
}

public class CreateClientRegistrationKeyResponse
{
    public Guid GrantId { get; set; }
    public string RegistrationKey { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
}

public class ClientAttachGrantListItemResponse
{
    public Guid GrantId { get; set; }
    public Guid IdHubBinding { get; set; }
    public string HubInstanceId { get; set; } = string.Empty;
    public string GrantScope { get; set; } = string.Empty;
    public string? Label { get; set; }
    public int? MaxUses { get; set; }
    public int UseCount { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? RevokedAt { get; set; }
    public bool IsActive { get; set; }
}

public class AttachClientRequest
{
    public MachineFingerprintDto Fingerprint { get; set; } = new();
    public string? LicenseAttachToken { get; set; }
    public string? RegistrationKey { get; set; }
    public string? AttachToken { get; set; }
    public Guid? IdSubscription { get; set; }
}

public class AttachClientResponse
{
    public Guid IdEndpoint { get; set; }
    public string MachineId { get; set; } = string.Empty;
    public string MachineToken { get; set; } = string.Empty;
    public string MachineSignature { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
    public LicenseAssertionDto? LicenseAssertion { get; set; }
}

public class ClientEndpointListItemResponse
{
    public Guid IdEndpoint { get; set; }
    public string MachineId { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public Guid? IdHubBinding { get; set; }
    public string? HubInstanceId { get; set; }
    public string? HubInstallId { get; set; }
    public string? HubBoundIpAddress { get; set; }
}

public class LicenseStatusResponse
{
    public bool SubscriptionValid { get; set; }
    public Guid IdSubscription { get; set; }
    public LicenseAssertionDto? LicenseAssertion { get; set; }
    public DateTime TokenExpiresAt { get; set; }
    public DateTime RefreshBy { get; set; }
}

public class LicenseEntitlementResponse
{
    public Guid IdSubscription { get; set; }
    public Guid IdProduct { get; set; }
    public string ProductSlug { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public List<ProductCustomLicenseFieldResponse> CustomLicenseFields { get; set; } = new();
    public int DeviceLicenses { get; set; }
    public int AttachedClientCount { get; set; }
    public int HubLicenses { get; set; }
    public int ActiveHubCount { get; set; }
    public int RemainingHubSlots { get; set; }
    public bool CanBind { get; set; }
    public string? DenialReason { get; set; }
    public SubscriptionLicenseDto? SubscriptionLicense { get; set; }
}

/// <summary>A named licence field a product defines for its subscriptions (stored by the billing side).</summary>
public class ProductCustomLicenseField
{
    public Guid Id { get; set; }
    public Guid IdProduct { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}

public class ProductCustomLicenseFieldResponse
{
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;

    public static ProductCustomLicenseFieldResponse FromEntity(ProductCustomLicenseField field) => new()
    {
        Name = field.Name,
        Value = field.Value,
    };
}
