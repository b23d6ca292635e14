namespace Jalvivex.Licensing.ClientSDK
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using Jalvivex.Licensing.ClientSDK.Models;

    public partial class LicensingCanonicalJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static readonly JsonSerializerOptions s_defaultOptions = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };

        /// <summary>
        /// The default <see cref="global::System.Text.Json.JsonSerializerOptions"/> and <see cref="global::Jalvivex.Licensing.ClientSDK.LicensingCanonicalJsonContext"/> instance.
        /// </summary>
        public static LicensingCanonicalJsonContext Default { get; } = new(new JsonSerializerOptions(s_defaultOptions));

        private static readonly global::System.Text.Json.JsonEncodedText PropName_keyId = global::System.Text.Json.JsonEncodedText.Encode("keyId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_alg = global::System.Text.Json.JsonEncodedText.Encode("alg");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_issuedAtUtc = global::System.Text.Json.JsonEncodedText.Encode("issuedAtUtc");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_payload = global::System.Text.Json.JsonEncodedText.Encode("payload");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_idEndpoint = global::System.Text.Json.JsonEncodedText.Encode("idEndpoint");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_machineId = global::System.Text.Json.JsonEncodedText.Encode("machineId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_machineToken = global::System.Text.Json.JsonEncodedText.Encode("machineToken");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_machineSignature = global::System.Text.Json.JsonEncodedText.Encode("machineSignature");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_expiresAt = global::System.Text.Json.JsonEncodedText.Encode("expiresAt");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_licenseAssertion = global::System.Text.Json.JsonEncodedText.Encode("licenseAssertion");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_idSubscription = global::System.Text.Json.JsonEncodedText.Encode("idSubscription");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_hubInstanceId = global::System.Text.Json.JsonEncodedText.Encode("hubInstanceId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_hubInstallId = global::System.Text.Json.JsonEncodedText.Encode("hubInstallId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_licenseAttachToken = global::System.Text.Json.JsonEncodedText.Encode("licenseAttachToken");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_licenseAttachTokenExpiresAt = global::System.Text.Json.JsonEncodedText.Encode("licenseAttachTokenExpiresAt");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_hubCredential = global::System.Text.Json.JsonEncodedText.Encode("hubCredential");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_deviceLicenses = global::System.Text.Json.JsonEncodedText.Encode("deviceLicenses");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_attachedClientCount = global::System.Text.Json.JsonEncodedText.Encode("attachedClientCount");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_hubLicenses = global::System.Text.Json.JsonEncodedText.Encode("hubLicenses");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_activeHubCount = global::System.Text.Json.JsonEncodedText.Encode("activeHubCount");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_statusCode = global::System.Text.Json.JsonEncodedText.Encode("statusCode");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_errorCode = global::System.Text.Json.JsonEncodedText.Encode("errorCode");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_message = global::System.Text.Json.JsonEncodedText.Encode("message");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_succeeded = global::System.Text.Json.JsonEncodedText.Encode("succeeded");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_error = global::System.Text.Json.JsonEncodedText.Encode("error");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_items = global::System.Text.Json.JsonEncodedText.Encode("items");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_idProduct = global::System.Text.Json.JsonEncodedText.Encode("idProduct");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_productSlug = global::System.Text.Json.JsonEncodedText.Encode("productSlug");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_revalidationMode = global::System.Text.Json.JsonEncodedText.Encode("revalidationMode");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_timingPolicy = global::System.Text.Json.JsonEncodedText.Encode("timingPolicy");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_offlineEnvelope = global::System.Text.Json.JsonEncodedText.Encode("offlineEnvelope");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_validationTtlMinutes = global::System.Text.Json.JsonEncodedText.Encode("validationTtlMinutes");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_refreshSkewMinutes = global::System.Text.Json.JsonEncodedText.Encode("refreshSkewMinutes");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_gracePeriodMinutes = global::System.Text.Json.JsonEncodedText.Encode("gracePeriodMinutes");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_reminderIntervalMinutes = global::System.Text.Json.JsonEncodedText.Encode("reminderIntervalMinutes");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_signatureAlgorithm = global::System.Text.Json.JsonEncodedText.Encode("signatureAlgorithm");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_signatureBase64 = global::System.Text.Json.JsonEncodedText.Encode("signatureBase64");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_validFrom = global::System.Text.Json.JsonEncodedText.Encode("validFrom");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_validUntil = global::System.Text.Json.JsonEncodedText.Encode("validUntil");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_entitlements = global::System.Text.Json.JsonEncodedText.Encode("entitlements");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_signature = global::System.Text.Json.JsonEncodedText.Encode("signature");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_schemaVersion = global::System.Text.Json.JsonEncodedText.Encode("schemaVersion");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_platform = global::System.Text.Json.JsonEncodedText.Encode("platform");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_productInstanceId = global::System.Text.Json.JsonEncodedText.Encode("productInstanceId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_hostnameHash = global::System.Text.Json.JsonEncodedText.Encode("hostnameHash");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_osVersion = global::System.Text.Json.JsonEncodedText.Encode("osVersion");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_cpuIdHash = global::System.Text.Json.JsonEncodedText.Encode("cpuIdHash");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_boardIdHash = global::System.Text.Json.JsonEncodedText.Encode("boardIdHash");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_kind = global::System.Text.Json.JsonEncodedText.Encode("kind");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_userLicenses = global::System.Text.Json.JsonEncodedText.Encode("userLicenses");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_licenseLevel = global::System.Text.Json.JsonEncodedText.Encode("licenseLevel");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_startDate = global::System.Text.Json.JsonEncodedText.Encode("startDate");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_endDate = global::System.Text.Json.JsonEncodedText.Encode("endDate");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_customLimits = global::System.Text.Json.JsonEncodedText.Encode("customLimits");

        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null;
            return false;
        }

        private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                if (converter?.CanConvert(type) == true)
                {
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                if (converter is null || converter is JsonConverterFactory)
                {
                    throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }

        /// <summary>
        /// Gets the JSON serialization contract metadata for a specified type.
        /// </summary>
        /// <param name="type">The type to convert.</param>
        /// <returns>A JSON serialization metadata contract, or <see langword="null" /> if no contract is defined.</returns>
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
        {
            Options.TryGetTypeInfo(type, out JsonTypeInfo? typeInfo);
            return typeInfo;
        }

        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }

            if (type == typeof(global::Jalvivex.Licensing.ClientSDK.SignedResponseUnsigned<global::Jalvivex.Licensing.ClientSDK.Models.AttachClientResponse>))
            {
                return Create_SignedResponseUnsignedAttachClientResponse(options);
            }

            if (type == typeof(global::Jalvivex.Licensing.ClientSDK.SignedResponseUnsigned<global::Jalvivex.Licensing.ClientSDK.Models.BindLicenseResponse>))
            {
                return Create_SignedResponseUnsignedBindLicenseResponse(options);
            }

            if (type == typeof(global::Jalvivex.Licensing.ClientSDK.SignedResponseUnsigned<global::Jalvivex.Licensing.ClientSDK.Models.ConfirmHubBindingBatchResponse>))
            {
                return Create_SignedResponseUnsignedConfirmHubBindingBatchResponse(options);
            }

            if (type == typeof(global::Jalvivex.Licensing.ClientSDK.SignedResponseUnsigned<global::Jalvivex.Licensing.ClientSDK.Models.ConfirmHubBindingResponse>))
            {
                return Create_SignedResponseUnsignedConfirmHubBindingResponse(options);
            }

            if (type == typeof(global::Jalvivex.Licensing.ClientSDK.Models.AttachClientResponse))
            {
                return Create_AttachClientResponse(options);
            }

            if (type == typeof(global::Jalvivex.Licensing.ClientSDK.Models.BindLicenseResponse))
            {
                return Create_BindLicenseResponse(options);
            }

            if (type == typeof(global::Jalvivex.Licensing.ClientSDK.Models.ConfirmHubBindingBatchItemErrorDto))
            {
                return Create_ConfirmHubBindingBatchItemErrorDto(options);
            }

            if (type == typeof(global::Jalvivex.Licensing.ClientSDK.Models.ConfirmHubBindingBatchItemResponse))
            {
                return Create_ConfirmHubBindingBatchItemResponse(options);
            }

            if (type == typeof(global::Jalvivex.Licensing.ClientSDK.Models.ConfirmHubBindingBatchResponse))
            {
                return Create_ConfirmHubBindingBatchResponse(options);
            }

            if (type == typeof(global::Jalvivex.Licensing.ClientSDK.Models.ConfirmHubBindingResponse))
            {
                return Create_ConfirmHubBindingResponse(options);
            }

            if (type == typeof(global::Jalvivex.Licensing.ClientSDK.Models.HubLicenseRevalidationMode))
            {
                return Create_HubLicenseRevalidationMode(options);
            }

            if (type == typeof(global::Jalvivex.Licensing.ClientSDK.Models.HubLicenseTimingPolicyDto))
            {
                return Create_HubLicenseTimingPolicyDto(options);
            }

            if (type == typeof(global::Jalvivex.Licensing.ClientSDK.Models.HubOfflineLicenseEnvelopeDto))
            {
                return Create_HubOfflineLicenseEnvelopeDto(options);
            }

            if (type == typeof(global::Jalvivex.Licensing.ClientSDK.Models.LicenseAssertionDto))
            {
                return Create_LicenseAssertionDto(options);
            }

            if (type == typeof(global::Jalvivex.Licensing.ClientSDK.Models.MachineFingerprintDto))
            {
                return Create_MachineFingerprintDto(options);
            }

            if (type == typeof(global::Jalvivex.Licensing.ClientSDK.Models.SubscriptionLicenseDto))
            {
                return Create_SubscriptionLicenseDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.Dictionary<global::System.String, global::System.Int32>))
            {
                return Create_DictionaryStringInt32(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Jalvivex.Licensing.ClientSDK.Models.ConfirmHubBindingBatchItemResponse>))
            {
                return Create_ListConfirmHubBindingBatchItemResponse(options);
            }

            if (type == typeof(global::System.DateTime))
            {
                return Create_DateTime(options);
            }

            if (type == typeof(global::System.Nullable<global::System.DateTime>))
            {
                return Create_NullableDateTime(options);
            }

            if (type == typeof(global::System.Guid))
            {
                return Create_Guid(options);
            }

            if (type == typeof(int))
            {
                return Create_Int32(options);
            }

            if (type == typeof(global::System.Nullable<int>))
            {
                return Create_NullableInt32(options);
            }

            if (type == typeof(global::System.String))
            {
                return Create_String(options);
            }

            return null;
        }
    }
}
