/*
 * Builds the canonical JSON of a license assertion for signature checking, reads assertions back
 * from UTF-8 bytes or strings, and exposes two shared option sets. Signing and reading both call
 * the source-generated LicenseAssertionDto type info directly. The two option sets also place that
 * generated context first in their resolver chain and write enums as strings.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Models;

namespace Jalvivex.Licensing.ClientSDK;

/// <summary>
/// License 断言 <b>canonical JSON</b> 序列化：<c>signature</c> 置为空字符串后的 UTF-8 JSON，供 <see cref="LicenseSignatureVerifier" /> 校验 <c>signature</c>。
/// </summary>
public static class LicensingAssertionJsonSerializer
{
    /// <summary>SDK 统一使用的 camelCase + enum 字符串 + 不缩进的 UTF-8 JSON。</summary>
    public static readonly JsonSerializerOptions Options = CreateOptions();

    /// <summary>WebSocket envelope 专用：基于 Web 默认值，camelCase + enum 字符串。</summary>
    public static readonly JsonSerializerOptions WebEnvelopeOptions = CreateWebEnvelopeOptions();

    /// <summary>签名用 JSON 字节串；须与 <see cref="LicenseSignatureVerifier" /> 的 <c>Encoding.UTF8.GetBytes(string)</c> 一致。</summary>
    public static string SerializeForSigning(LicenseAssertionDto assertion)
    {
        // Blanks the signature so the signed bytes never contain the signature itself; the finally
        // block restores it even if serialization throws, so the caller's object comes back
        // unchanged.
        var prev = assertion.Signature;
        assertion.Signature = string.Empty;
        try
        {
            // Passes the generated type info rather than Options, so the output format follows the
            // context's own settings, not those set in CreateOptions.
            return System.Text.Json.JsonSerializer.Serialize(assertion, LicensingClientJsonContext.Default.LicenseAssertionDto);
        }
        finally
        {
            assertion.Signature = prev;
        }
    }

    /// <summary>
    /// A JSON literal null deserializes to null and is turned into a JsonException here; malformed
    /// JSON is rejected by the deserializer itself.
    /// </summary>
    public static LicenseAssertionDto DeserializeAssertion(ReadOnlySpan<byte> utf8Json)
        => System.Text.Json.JsonSerializer.Deserialize(utf8Json, LicensingClientJsonContext.Default.LicenseAssertionDto)
            ?? throw new System.Text.Json.JsonException("licenseAssertion JSON is missing or invalid.");

    /// <summary>
    /// Encodes the string to UTF-8 and then uses the byte-span overload, so both inputs go through
    /// the same checks.
    /// </summary>
    public static LicenseAssertionDto DeserializeAssertion(string json)
        => DeserializeAssertion(Encoding.UTF8.GetBytes(json));

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            WriteIndented = false,
            NumberHandling = JsonNumberHandling.Strict,
        };
        // Inserting at index 0 makes the generated context resolve types before any other resolver
        // in the chain.
        options.TypeInfoResolverChain.Insert(0, LicensingClientJsonContext.Default);
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    private static JsonSerializerOptions CreateWebEnvelopeOptions()
    {
        // Web defaults also match property names case-insensitively and accept numbers written as
        // strings, unlike the Strict number handling in Options.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        };
        options.TypeInfoResolverChain.Insert(0, LicensingClientJsonContext.Default);
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }
}
