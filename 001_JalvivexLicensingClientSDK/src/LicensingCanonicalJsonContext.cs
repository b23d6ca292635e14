namespace Jalvivex.Licensing.ClientSDK
{
    using System.Text.Json.Serialization;
    using Models;

    // JsonSerializerContext for canonical JSON object-shape serialization (signed envelopes).
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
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
    public partial class LicensingCanonicalJsonContext : JsonSerializerContext
    {
    }
}
