namespace Jalvivex.Licensing.ClientSDK
{
    using global::System;
    using global::System.CodeDom.Compiler;
    using global::System.Collections.Generic;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    public partial class LicensingClientJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ResponseLoginMachineResponsePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Models.Response<global::Models.LoginMachineResponse>),
                Converter = null,
                Getter = static obj => ((global::Models.Response<global::Models.LoginMachineResponse>)obj).Success,
                Setter = static (obj, value) => ((global::Models.Response<global::Models.LoginMachineResponse>)obj).Success = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Success",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Models.Response<global::Models.LoginMachineResponse>).GetProperty("Success", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Models.LoginMachineResponse>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Models.Response<global::Models.LoginMachineResponse>),
                Converter = null,
                Getter = static obj => ((global::Models.Response<global::Models.LoginMachineResponse>)obj).ResponseData,
                Setter = static (obj, value) => ((global::Models.Response<global::Models.LoginMachineResponse>)obj).ResponseData = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ResponseData",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Models.Response<global::Models.LoginMachineResponse>).GetProperty("ResponseData", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Models.LoginMachineResponse), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Models.BackendError>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Models.Response<global::Models.LoginMachineResponse>),
                Converter = null,
                Getter = static obj => ((global::Models.Response<global::Models.LoginMachineResponse>)obj).ErrorData,
                Setter = static (obj, value) => ((global::Models.Response<global::Models.LoginMachineResponse>)obj).ErrorData = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ErrorData",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Models.Response<global::Models.LoginMachineResponse>).GetProperty("ErrorData", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Models.BackendError), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            return properties;
        }

        private void ResponseLoginMachineResponseSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Models.Response<global::Models.LoginMachineResponse>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

                writer.WriteStartObject();
                writer.WriteBoolean(PropName_success, value.Success);
                var __value_ResponseData = value.ResponseData;
                if (__value_ResponseData != null)
                {
                    writer.WritePropertyName(PropName_responseData);
                    LoginMachineResponseSerializeHandler(writer, __value_ResponseData);
                }
                var __value_ErrorData = value.ErrorData;
                if (__value_ErrorData != null)
                {
                    writer.WritePropertyName(PropName_errorData);
                    BackendErrorSerializeHandler(writer, __value_ErrorData);
                }
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Models.Response<global::Models.LoginUserResponse>> ResponseLoginUserResponse
        {
            get => _ResponseLoginUserResponse ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Models.Response<global::Models.LoginUserResponse>>)Options.GetTypeInfo(typeof(global::Models.Response<global::Models.LoginUserResponse>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Models.Response<global::Models.LoginUserResponse>> Create_ResponseLoginUserResponse(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Models.Response<global::Models.LoginUserResponse>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Models.Response<global::Models.LoginUserResponse>>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Models.Response<global::Models.LoginUserResponse>>
                {
                    ObjectCreator = static () => new global::Models.Response<global::Models.LoginUserResponse>(),
                    PropertyMetadataInitializer = _ => ResponseLoginUserResponsePropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::Models.Response<global::Models.LoginUserResponse>).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = ResponseLoginUserResponseSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Models.Response<global::Models.LoginUserResponse>>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }


        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ResponseLoginUserResponsePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Models.Response<global::Models.LoginUserResponse>),
                Converter = null,
                Getter = static obj => ((global::Models.Response<global::Models.LoginUserResponse>)obj).Success,
                Setter = static (obj, value) => ((global::Models.Response<global::Models.LoginUserResponse>)obj).Success = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Success",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Models.Response<global::Models.LoginUserResponse>).GetProperty("Success", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Models.LoginUserResponse>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Models.Response<global::Models.LoginUserResponse>),
                Converter = null,
                Getter = static obj => ((global::Models.Response<global::Models.LoginUserResponse>)obj).ResponseData,
                Setter = static (obj, value) => ((global::Models.Response<global::Models.LoginUserResponse>)obj).ResponseData = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ResponseData",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Models.Response<global::Models.LoginUserResponse>).GetProperty("ResponseData", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Models.LoginUserResponse), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Models.BackendError>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Models.Response<global::Models.LoginUserResponse>),
                Converter = null,
                Getter = static obj => ((global::Models.Response<global::Models.LoginUserResponse>)obj).ErrorData,
                Setter = static (obj, value) => ((global::Models.Response<global::Models.LoginUserResponse>)obj).ErrorData = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ErrorData",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Models.Response<global::Models.LoginUserResponse>).GetProperty("ErrorData", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Models.BackendError), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            return properties;
        }

        private void ResponseLoginUserResponseSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Models.Response<global::Models.LoginUserResponse>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

                writer.WriteStartObject();
                writer.WriteBoolean(PropName_success, value.Success);
                var __value_ResponseData = value.ResponseData;
                if (__value_ResponseData != null)
                {
                    writer.WritePropertyName(PropName_responseData);
                    LoginUserResponseSerializeHandler(writer, __value_ResponseData);
                }
                var __value_ErrorData = value.ErrorData;
                if (__value_ErrorData != null)
                {
                    writer.WritePropertyName(PropName_errorData);
                    BackendErrorSerializeHandler(writer, __value_ErrorData);
                }
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>> ResponseRotateLicenseAttachTokenResponse
        {
            get => _ResponseRotateLicenseAttachTokenResponse ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>>)Options.GetTypeInfo(typeof(global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>> Create_ResponseRotateLicenseAttachTokenResponse(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>>
                {
                    ObjectCreator = static () => new global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>(),
                    PropertyMetadataInitializer = _ => ResponseRotateLicenseAttachTokenResponsePropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = ResponseRotateLicenseAttachTokenResponseSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }


        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ResponseRotateLicenseAttachTokenResponsePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>),
                Converter = null,
                Getter = static obj => ((global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>)obj).Success,
                Setter = static (obj, value) => ((global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>)obj).Success = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Success",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>).GetProperty("Success", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Models.RotateLicenseAttachTokenResponse>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>),
                Converter = null,
                Getter = static obj => ((global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>)obj).ResponseData,
                Setter = static (obj, value) => ((global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>)obj).ResponseData = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ResponseData",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>).GetProperty("ResponseData", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Models.RotateLicenseAttachTokenResponse), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Models.BackendError>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>),
                Converter = null,
                Getter = static obj => ((global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>)obj).ErrorData,
                Setter = static (obj, value) => ((global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>)obj).ErrorData = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ErrorData",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>).GetProperty("ErrorData", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Models.BackendError), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            return properties;
        }

        private void ResponseRotateLicenseAttachTokenResponseSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Models.Response<global::Models.RotateLicenseAttachTokenResponse>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

                writer.WriteStartObject();
                writer.WriteBoolean(PropName_success, value.Success);
                var __value_ResponseData = value.ResponseData;
                if (__value_ResponseData != null)
                {
                    writer.WritePropertyName(PropName_responseData);
                    RotateLicenseAttachTokenResponseSerializeHandler(writer, __value_ResponseData);
                }
                var __value_ErrorData = value.ErrorData;
                if (__value_ErrorData != null)
                {
                    writer.WritePropertyName(PropName_errorData);
                    BackendErrorSerializeHandler(writer, __value_ErrorData);
                }
            writer.WriteEndObject();
        }
    }
}
