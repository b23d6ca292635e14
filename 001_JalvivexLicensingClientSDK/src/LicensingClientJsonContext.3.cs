/*
 * Supplies compile-time System.Text.Json metadata for the licensing SDK's request and response
 * models, so serialization can use this context's generated type information instead of runtime
 * reflection. Each attribute names a root type, including exact closed generic forms such as a
 * Response wrapping a SignedResponse wrapping a model. These are separate entries, so a new
 * payload or new wrapper combination sent or read through this context needs its own attribute
 * line here. The generator supplies the other half of the partial class.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Models;

namespace Jalvivex.Licensing.ClientSDK
{
    // These options apply to every listed type. On write, a property such as LicenseKey becomes
    // "licenseKey", null-valued properties are left out, and enum values appear as their names
    // rather than numbers. On read, property matching ignores case, so "LICENSEKEY" or
    // "licensekey" still fill LicenseKey. Changing any of these alters the wire format for all
    // listed models at once.
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        UseStringEnumConverter = true)]
    [JsonSerializable(typeof(LoginUserRequest))]
    [JsonSerializable(typeof(BindLicenseRequest))]
    [JsonSerializable(typeof(ConfirmHubBindingRequest))]
    [JsonSerializable(typeof(ConfirmHubBindingBatchRequest))]
    [JsonSerializable(typeof(ConfirmHubBindingBatchResponse))]
    [JsonSerializable(typeof(ConfirmHubBindingBatchItemResponse))]
    [JsonSerializable(typeof(ConfirmHubBindingBatchItemErrorDto))]
    [JsonSerializable(typeof(ReleaseHubBindingRequest))]
    [JsonSerializable(typeof(TransferHubBindingRequest))]
    [JsonSerializable(typeof(RotateLicenseAttachTokenRequest))]
    [JsonSerializable(typeof(CreateClientRegistrationKeyRequest))]
    [JsonSerializable(typeof(AttachClientRequest))]
    [JsonSerializable(typeof(Request<LoginMachineRequest>))]
    [JsonSerializable(typeof(LoginUserResponse))]
    [JsonSerializable(typeof(LoginMachineResponse))]
    [JsonSerializable(typeof(BindLicenseResponse))]
    [JsonSerializable(typeof(ConfirmHubBindingResponse))]
    [JsonSerializable(typeof(HubBindingsResponse))]
    [JsonSerializable(typeof(RotateLicenseAttachTokenResponse))]
    [JsonSerializable(typeof(CreateClientRegistrationKeyResponse))]
    [JsonSerializable(typeof(AttachClientResponse))]
    [JsonSerializable(typeof(LicenseStatusResponse))]
    [JsonSerializable(typeof(LicenseAssertionDto))]
    [JsonSerializable(typeof(LicenseEntitlementResponse))]
    [JsonSerializable(typeof(List<LicenseEntitlementResponse>))]
    [JsonSerializable(typeof(ClientAttachGrantListItemResponse))]
    [JsonSerializable(typeof(List<ClientAttachGrantListItemResponse>))]
    [JsonSerializable(typeof(ClientEndpointListItemResponse))]
    [JsonSerializable(typeof(List<ClientEndpointListItemResponse>))]
    [JsonSerializable(typeof(Response<LoginUserResponse>))]
    [JsonSerializable(typeof(Response<List<LicenseEntitlementResponse>>))]
    [JsonSerializable(typeof(Response<SignedResponse<BindLicenseResponse>>))]
    [JsonSerializable(typeof(Response<SignedResponse<ConfirmHubBindingResponse>>))]
    [JsonSerializable(typeof(Response<SignedResponse<ConfirmHubBindingBatchResponse>>))]
    [JsonSerializable(typeof(Response<SignedResponse<AttachClientResponse>>))]
    [JsonSerializable(typeof(Response<BindLicenseResponse>))]
    [JsonSerializable(typeof(Response<bool>))]
    [JsonSerializable(typeof(Response<HubBindingsResponse>))]
    [JsonSerializable(typeof(Response<RotateLicenseAttachTokenResponse>))]
    [JsonSerializable(typeof(Response<CreateClientRegistrationKeyResponse>))]
    [JsonSerializable(typeof(Response<List<ClientAttachGrantListItemResponse>>))]
    [JsonSerializable(typeof(Response<List<ClientEndpointListItemResponse>>))]
    [JsonSerializable(typeof(Response<LicenseStatusResponse>))]
    [JsonSerializable(typeof(Response<LoginMachineResponse>))]
    public partial class LicensingClientJsonContext : JsonSerializerContext;
}
