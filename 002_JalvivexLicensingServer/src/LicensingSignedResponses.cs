/*
 * Wraps a payload in a SignedResponse with key id, algorithm name and issue time, canonicalizes it
 * while the signature is empty, then signs those bytes with ECDSA P-384/SHA-384 and stores the
 * base64 signature.
 */
using System.Security.Cryptography;
using Models;

namespace Jalvivex.Licensing.Server;

internal static class LicensingSignedResponses
{
    internal static SignedResponse<T> Sign<T>(T payload)
    {
        var signed = new SignedResponse<T>
        {
            KeyId = "test-2026-05",
            Alg = "ECDSA_P384_SHA384",
            IssuedAtUtc = DateTime.UtcNow,
            Payload = payload,
            SignatureBase64 = string.Empty
        };

        using var ecdsa = LicensorTestSigningKey.CreatePrivateKey();
        var dto = SignedResponse<T>.CanonicalizeUnsigned(signed);
        signed.SignatureBase64 = ECDSA.SignP384Sha384RawBase64(ecdsa, dto);
        return signed;
    }
}
