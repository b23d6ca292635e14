/*
 * Checks the signatures on signed licensing responses. It canonicalizes the unsigned part of the
 * envelope and verifies that part with ECDSA P-384/SHA-384 against a built-in table of public keys
 * keyed by key id. Every failure, including an unsupported payload type, algorithm or key id,
 * surfaces as a LicensingClientException, so callers get either a normal return or that exception.
 */
using Models;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Jalvivex.Licensing.ClientSDK;

internal static class LicensorSignatureVerifier
{
    /// <summary>
    /// Maps each accepted key id to a base64 SubjectPublicKeyInfo public key. A key id missing from
    /// this table is rejected.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> PublicKeysByKeyId = new Dictionary<string, string>
    {
        ["test-2026-05"] = "MHYwEAYHKoZIzj0CAQYFK4EEACIDYgAEq6099OHbCUcXGqHPFsQ97MCDDEyD5R/UXHuCUo8tLjZckVK4Ws6PYA8cAcTreWpE6F8an0ACM4nCDgACzAHfOxvjKiOPaJrkliF3Xn2ZB+9Ib/hOpGsi4Nwa00n5I4lX"
    };

    internal static void VerifyOrThrow<T>(SignedResponse<T> signed)
    {
        if (signed == null) throw new ArgumentNullException(nameof(signed));

        byte[] data;
        // The generic T cannot pick a closed static CanonicalizeUnsigned overload by itself, so
        // the code compares typeof(T) against the four supported payload types and casts through
        // object to the matching closed type.
        var t = typeof(T);
        if (t == typeof(BindLicenseResponse))
            data = SignedResponse<BindLicenseResponse>.CanonicalizeUnsigned((SignedResponse<BindLicenseResponse>)(object)signed);
        else if (t == typeof(ConfirmHubBindingResponse))
            data = SignedResponse<ConfirmHubBindingResponse>.CanonicalizeUnsigned((SignedResponse<ConfirmHubBindingResponse>)(object)signed);
        else if (t == typeof(ConfirmHubBindingBatchResponse))
            data = SignedResponse<ConfirmHubBindingBatchResponse>.CanonicalizeUnsigned((SignedResponse<ConfirmHubBindingBatchResponse>)(object)signed);
        else if (t == typeof(AttachClientResponse))
            data = SignedResponse<AttachClientResponse>.CanonicalizeUnsigned((SignedResponse<AttachClientResponse>)(object)signed);
        else
            throw new LicensingClientException($"Signed response payload type {typeof(T).Name} is not supported for verification.", 500, null);
        // Runs only after canonical bytes exist, so the signature always covers the envelope
        // without its signature field.
        VerifySignatureBytes(signed, data);
    }

    private static void VerifySignatureBytes<T>(SignedResponse<T> signed, byte[] data)
    {
        // The algorithm and key id are checked with exact ordinal matches before any cryptographic
        // work. A different casing of the algorithm name, or a key id that is blank or unknown,
        // fails here.
        if (!string.Equals(signed.Alg, "ECDSA_P384_SHA384", StringComparison.Ordinal))
            throw new LicensingClientException("Signed response algorithm is not supported.", 500, null);
        if (string.IsNullOrWhiteSpace(signed.KeyId) || !PublicKeysByKeyId.TryGetValue(signed.KeyId, out var publicKeyBase64))
            throw new LicensingClientException("Signed response keyId is not trusted.", 500, null);

        using var ecdsa = ECDsa.Create();
        // Decodes the base64 key into a disposable ECDsa instance created for this single check.
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
        // A false result from the raw-signature check over the canonical bytes becomes an
        // invalid-signature exception.
        if (!ECDSA.VerifyP384Sha384RawBase64(ecdsa, data, signed.SignatureBase64))
            throw new LicensingClientException("Signed response signature is invalid.", 500, null);
    }
}
