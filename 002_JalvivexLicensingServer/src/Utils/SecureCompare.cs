using System.Security.Cryptography;

namespace Utils;

public static class SecureCompare
{
    /// <summary>
    /// Compares two base64 values as bytes in fixed time; a value that is not base64 never matches.
    /// </summary>
    public static bool FixedTimeEqualsBase64(string expectedBase64, string actualBase64)
    {
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                Convert.FromBase64String(expectedBase64),
                Convert.FromBase64String(actualBase64));
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
