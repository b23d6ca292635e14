using Models;

namespace Jalvivex.Licensing.ClientSDK;

/// <summary>
/// Client-side checks of a licence assertion. Its HMAC can only be checked by the server, so this
/// checks that it is signed, names a subscription and is inside its validity window.
/// </summary>
public sealed class LicenseAssertionVerifier : ILicenseAssertionVerifier
{
    public bool Verify(LicenseAssertionDto assertion, DateTime? utcNow = null)
    {
        if (assertion is null || string.IsNullOrWhiteSpace(assertion.Signature) || assertion.IdSubscription == Guid.Empty)
            return false;

        var now = utcNow ?? DateTime.UtcNow;
        return now >= assertion.ValidFrom && (assertion.ValidUntil is null || now <= assertion.ValidUntil.Value);
    }

    public void VerifyOrThrow(LicenseAssertionDto assertion, DateTime? utcNow = null)
    {
        if (!Verify(assertion, utcNow))
            throw new LicensingClientException("License assertion is missing, unsigned or outside its validity window.", 422);
    }
}
