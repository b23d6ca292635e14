using Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalvivex.Licensing.ClientSDK;

/// <summary>
/// Source-generated serializer context for all freshly-signed responses and canonical signing input.
/// Unsigned envelope shape types are registered explicitly (no open-generic reflection).
/// </summary>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    WriteIndented = false)]
[JsonSerializable(typeof(SignedResponseUnsigned<BindLicenseResponse>))]
[JsonSerializable(typeof(SignedResponseUnsigned<ConfirmHubBindingResponse>))]
[JsonSerializable(typeof(SignedResponseUnsigned<ConfirmHubBindingBatchResponse>))]
[JsonSerializable(typeof(SignedResponseUnsigned<AttachClientResponse>))]
[JsonSerializable(typeof(BindLicenseResponse))]
[JsonSerializable(typeof(ConfirmHubBindingResponse))]
[JsonSerializable(typeof(ConfirmHubBindingBatchResponse))]
[JsonSerializable(typeof(ConfirmHubBindingBatchItemResponse))]
[JsonSerializable(typeof(ConfirmHubBindingBatchItemErrorDto))]
[JsonSerializable(typeof(AttachClientResponse))]
[JsonSerializable(typeof(LicenseAssertionDto))]
[JsonSerializable(typeof(SubscriptionLicenseDto))]
[JsonSerializable(typeof(MachineFingerprintDto))]
[JsonSerializable(typeof(HubLicenseTimingPolicyDto))]
[JsonSerializable(typeof(HubOfflineLicenseEnvelopeDto))]
[JsonSerializable(typeof(HubLicenseRevalidationMode))]
public partial class LicensingCanonicalJsonContext : JsonSerializerContext { }
