using System.Security.Cryptography;

namespace Models;

/// <summary>ECDSA P-384 over SHA-384 with raw r||s (IEEE P1363) signatures carried as base64.</summary>
public static class ECDSA
{
    public static string SignP384Sha384RawBase64(ECDsa key, byte[] data) =>
        Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA384, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    public static bool VerifyP384Sha384RawBase64(ECDsa key, byte[] data, string signatureBase64)
    {
        if (string.IsNullOrWhiteSpace(signatureBase64))
            return false;

        try
        {
            return key.VerifyData(data, Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA384,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
