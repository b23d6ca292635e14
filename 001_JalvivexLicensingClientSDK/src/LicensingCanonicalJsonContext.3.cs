using System.Text.Json.Serialization;
using Models;

namespace Jalvivex.Licensing.ClientSDK
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
    [JsonSerializable(typeof(Models.BindLicenseResponse))]
    [JsonSerializable(typeof(Models.ConfirmHubBindingResponse))]
    [JsonSerializable(typeof(Models.ConfirmHubBindingBatchResponse))]
    [JsonSerializable(typeof(Models.ConfirmHubBindingBatchItemResponse))]
    [JsonSerializable(typeof(Models.ConfirmHubBindingBatchItemErrorDto))]
    [JsonSerializable(typeof(Models.AttachClientResponse))]
    [JsonSerializable(typeof(Models.LicenseAssertionDto))]
    [JsonSerializable(typeof(Models.SubscriptionLicenseDto))]
    [JsonSerializable(typeof(Models.MachineFingerprintDto))]
    [JsonSerializable(typeof(Models.HubLicenseTimingPolicyDto))]
    [JsonSerializable(typeof(Models.HubOfflineLicenseEnvelopeDto))]
    [JsonSerializable(typeof(Models.HubLicenseRevalidationMode))]
    [JsonSerializable(typeof(SignedResponseUnsigned<Models.BindLicenseResponse>))]
    [JsonSerializable(typeof(SignedResponseUnsigned<Models.ConfirmHubBindingResponse>))]
    [JsonSerializable(typeof(SignedResponseUnsigned<Models.ConfirmHubBindingBatchResponse>))]
    [JsonSerializable(typeof(SignedResponseUnsigned<Models.AttachClientResponse>))]
    public partial class LicensingCanonicalJsonContext : JsonSerializerContext
    {
    }
}
