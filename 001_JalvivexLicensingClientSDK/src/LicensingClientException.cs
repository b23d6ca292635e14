/*
 * Carries a status code, such as the 401 used for failed logins, and an optional numeric error
 * code.
 */
using System;

namespace Jalvivex.Licensing.ClientSDK;

public sealed class LicensingClientException : Exception
{
    public LicensingClientException(string message, int statusCode, int? errorCode = null)
        : base(message)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }

    public int StatusCode { get; }
    public int? ErrorCode { get; }
}
