/*
 * Contract for checking a license assertion, by a bool result or by throwing, against an optional
 * time.
 */
using Models;
using System;

namespace Jalvivex.Licensing.ClientSDK;

public interface ILicenseAssertionVerifier
{
    bool Verify(LicenseAssertionDto assertion, DateTime? utcNow = null);

    void VerifyOrThrow(LicenseAssertionDto assertion, DateTime? utcNow = null);
}
