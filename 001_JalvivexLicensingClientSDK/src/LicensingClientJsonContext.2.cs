/*
 * Declares a System.Text.Json source-generated serializer context for the licensing client's
 * request and response models. The generator writes their serialization metadata at compile time,
 * so it does not have to be discovered by reflection at run time. Generic wrappers such as
 * Response<T>, Request<T> and SignedResponse<T> are registered once for each closed type. A list
 * is registered separately from its item type, because metadata is generated for each type named
 * here and for the types those types contain.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Models;

namespace Jalvivex.Licensing.ClientSDK
{
    // These options apply to every registered type. Property names are written in camelCase, so a
    // property named LicenseId becomes "licenseId". Null properties are left out when writing.
    // When reading, names are matched without regard to case, so "LicenseId" and "licenseId" both
    // bind. Enums are written and read as their member names instead of numbers. A type with no
    // metadata here cannot be serialized through this context: the call fails instead of falling
    // back to reflection. Any new payload shape must therefore be added as its own attribute, such
    // as another Response<T>.
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        UseStringEnumConverter = true
    )]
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
    public partial class LicensingClientJsonContext : JsonSerializerContext
    {
    }
}
