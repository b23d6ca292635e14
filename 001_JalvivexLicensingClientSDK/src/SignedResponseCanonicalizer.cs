/*
 * Produces the byte form of a signed response without its signature, which is the data a signature
 * covers. The three typed overloads forward to SignedResponse<T>.CanonicalizeUnsigned.
 * Canonicalize copies key id, algorithm, issue time and payload into a SignedResponseUnsigned,
 * serializes it with the supplied JSON type metadata, and canonicalizes the resulting UTF-8.
 */
using Models;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Jalvivex.Licensing.ClientSDK;

internal static class SignedResponseCanonicalizer
{
    internal static byte[] CanonicalizeUnsigned(SignedResponse<BindLicenseResponse> signed) =>
        SignedResponse<BindLicenseResponse>.CanonicalizeUnsigned(signed);

    internal static byte[] CanonicalizeUnsigned(SignedResponse<ConfirmHubBindingResponse> signed) =>
        SignedResponse<ConfirmHubBindingResponse>.CanonicalizeUnsigned(signed);

    internal static byte[] CanonicalizeUnsigned(SignedResponse<AttachClientResponse> signed) =>
        SignedResponse<AttachClientResponse>.CanonicalizeUnsigned(signed);

    internal static byte[] Canonicalize<TPayload>(
        SignedResponse<TPayload> signed,
        JsonTypeInfo<SignedResponseUnsigned<TPayload>> typeInfo)
    {
        // Leaves out the signature, since the signature cannot cover itself.
        var unsigned = new SignedResponseUnsigned<TPayload>
        {
            KeyId = signed.KeyId,
            Alg = signed.Alg,
            IssuedAtUtc = signed.IssuedAtUtc,
            Payload = signed.Payload
        };
        return CanonicalJson.CanonicalizeUtf8(JsonSerializer.Serialize(unsigned, typeInfo));
    }
}

/// <summary>
/// Envelope shape that gets serialized for signing and verification, namely the signed fields minus
/// the signature.
/// </summary>
public sealed class SignedResponseUnsigned<T>
{
    public string KeyId { get; set; } = string.Empty;

    public string Alg { get; set; } = string.Empty;

    public DateTime IssuedAtUtc { get; set; }

    public T? Payload { get; set; }
}
