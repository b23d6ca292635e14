using System.Text.Json.Serialization;
using Jalvivex.Licensing.ClientSDK;

namespace Models;

/// <summary>Request body wrapper used by the machine session call.</summary>
public class Request<T>
{
    public T? RequestData { get; set; }
}

/// <summary>Envelope of every API reply: Success with ResponseData, or ErrorData.</summary>
public class Response<T>
{
    public bool Success { get; set; }
    public T? ResponseData { get; set; }
    public BackendError? ErrorData { get; set; }
}

public class BackendError
{
    [JsonConstructor]
    public BackendError(int code, string message)
    {
        Code = code;
        Message = message;
    }

    public BackendError(Exception exception)
        : this(-1, exception.Message)
    {
    }

    public int Code { get; set; }
    public string Message { get; set; }
}

/// <summary>Optional caller context passed along with user calls.</summary>
public class AuthInfo
{
}

/// <summary>
/// A payload signed by the licensor: the signature covers the canonical JSON of every other field.
/// </summary>
public class SignedResponse<T>
{
    public string KeyId { get; set; } = string.Empty;
    public string Alg { get; set; } = string.Empty;
    public DateTime IssuedAtUtc { get; set; }
    public T? Payload { get; set; }
    public string SignatureBase64 { get; set; } = string.Empty;

    /// <summary>The bytes that are signed: the envelope without its signature, canonicalized.</summary>
    public static byte[] CanonicalizeUnsigned(SignedResponse<T> signed)
    {
        var typeInfo = LicensingCanonicalJsonContext.Default.GetTypeInfo(typeof(SignedResponseUnsigned<T>))
            as System.Text.Json.Serialization.Metadata.JsonTypeInfo<SignedResponseUnsigned<T>>
            ?? throw new LicensingClientException($"Signed response payload type {typeof(T).Name} has no canonical form.", 500);
        return SignedResponseCanonicalizer.Canonicalize(signed, typeInfo);
    }
}
