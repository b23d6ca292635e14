/*
 * Supplies compile-time System.Text.Json metadata for the licensing client's request, response and
 * envelope types, so they can be serialized without runtime reflection. Each JsonSerializable
 * attribute makes the source generator emit metadata for exactly that type. The class is partial
 * because the generator supplies its body. Closed generic forms such as the Response wrappers
 * around List or SignedResponse types each need their own entry. Any type that is not listed,
 * including a new Response<T> combination, has no metadata in this context.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jalvivex.Licensing.ClientSDK
{
    // These options apply to every type in the context. Properties are written in camelCase, so a
    // property named LicenseId becomes "licenseId". Properties that are null are left out of the
    // output rather than written as null. Incoming property names are matched without regard to
    // case, so "LICENSEID" still binds. Enums are read and written by name instead of by number,
    // so renaming an enum member changes the JSON it produces and accepts.
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        UseStringEnumConverter = true
    )]
    // Clients
    [JsonSerializable(typeof(Models.LoginUserRequest))]
    [JsonSerializable(typeof(Models.BindLicenseRequest))]
    [JsonSerializable(typeof(Models.ConfirmHubBindingRequest))]
    [JsonSerializable(typeof(Models.ConfirmHubBindingBatchRequest))]
    [JsonSerializable(typeof(Models.ConfirmHubBindingBatchResponse))]
    [JsonSerializable(typeof(Models.ConfirmHubBindingBatchItemResponse))]
    [JsonSerializable(typeof(Models.ConfirmHubBindingBatchItemErrorDto))]
    [JsonSerializable(typeof(Models.ReleaseHubBindingRequest))]
    [JsonSerializable(typeof(Models.TransferHubBindingRequest))]
    [JsonSerializable(typeof(Models.RotateLicenseAttachTokenRequest))]
    [JsonSerializable(typeof(Models.CreateClientRegistrationKeyRequest))]
    [JsonSerializable(typeof(Models.AttachClientRequest))]
    [JsonSerializable(typeof(Models.Request<Models.LoginMachineRequest>))]
    // Responses
    [JsonSerializable(typeof(Models.LoginUserResponse))]
    [JsonSerializable(typeof(Models.LoginMachineResponse))]
    [JsonSerializable(typeof(Models.BindLicenseResponse))]
    [JsonSerializable(typeof(Models.ConfirmHubBindingResponse))]
    [JsonSerializable(typeof(Models.HubBindingsResponse))]
    [JsonSerializable(typeof(Models.RotateLicenseAttachTokenResponse))]
    [JsonSerializable(typeof(Models.CreateClientRegistrationKeyResponse))]
    [JsonSerializable(typeof(Models.AttachClientResponse))]
    [JsonSerializable(typeof(Models.LicenseStatusResponse))]
    [JsonSerializable(typeof(Models.LicenseAssertionDto))]
    [JsonSerializable(typeof(Models.LicenseEntitlementResponse))]
    [JsonSerializable(typeof(List<Models.LicenseEntitlementResponse>))]
    [JsonSerializable(typeof(Models.ClientAttachGrantListItemResponse))]
    [JsonSerializable(typeof(List<Models.ClientAttachGrantListItemResponse>))]
    [JsonSerializable(typeof(Models.ClientEndpointListItemResponse))]
    [JsonSerializable(typeof(List<Models.ClientEndpointListItemResponse>))]
    // Envelopes used by clients
    [JsonSerializable(typeof(Models.Response<Models.LoginUserResponse>))]
    [JsonSerializable(typeof(Models.Response<List<Models.LicenseEntitlementResponse>>))]
    [JsonSerializable(typeof(Models.Response<Models.SignedResponse<Models.BindLicenseResponse>>))]
    [JsonSerializable(typeof(Models.Response<Models.SignedResponse<Models.ConfirmHubBindingResponse>>))]
    [JsonSerializable(typeof(Models.Response<Models.SignedResponse<Models.ConfirmHubBindingBatchResponse>>))]
    [JsonSerializable(typeof(Models.Response<Models.SignedResponse<Models.AttachClientResponse>>))]
    [JsonSerializable(typeof(Models.Response<Models.BindLicenseResponse>))]
    [JsonSerializable(typeof(Models.Response<bool>))]
    [JsonSerializable(typeof(Models.Response<Models.HubBindingsResponse>))]
    [JsonSerializable(typeof(Models.Response<Models.RotateLicenseAttachTokenResponse>))]
    [JsonSerializable(typeof(Models.Response<Models.CreateClientRegistrationKeyResponse>))]
    [JsonSerializable(typeof(Models.Response<List<Models.ClientAttachGrantListItemResponse>>))]
    [JsonSerializable(typeof(Models.Response<List<Models.ClientEndpointListItemResponse>>))]
    [JsonSerializable(typeof(Models.Response<Models.LicenseStatusResponse>))]
    [JsonSerializable(typeof(Models.Response<Models.LoginMachineResponse>))]
    public partial class LicensingClientJsonContext : JsonSerializerContext
    {
    }
}
