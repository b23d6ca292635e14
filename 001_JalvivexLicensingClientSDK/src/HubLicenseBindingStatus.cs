/*
 * Holds an immutable snapshot of one subscription binding's licensing status, and maps licensing
 * client failures to reason kinds. Only one of those kinds is flagged to bypass the grace period.
 */
namespace Jalvivex.Licensing.ClientSDK;

public sealed class HubLicenseBindingStatus
{
    public Guid IdSubscription { get; init; }
    public string ProductSlug { get; init; } = string.Empty;
    public HubLicenseOperationalPhase Phase { get; init; }
    public HubLicenseFailureReasonKind FailureReasonKind { get; init; }
    public string? LastError { get; init; }
    public DateTime? LastValidatedUtc { get; init; }
    public DateTime? GraceStartedUtc { get; init; }
    public DateTime? GraceEndsAtUtc { get; init; }
    public DateTime? NextRefreshDueUtc { get; init; }
    public DateTime? ValidUntilUtc { get; init; }
}

internal static class HubLicenseFailureClassifier
{
    internal static HubLicenseFailureReasonKind FromException(LicensingClientException ex)
    {
        // Any status of 500 or above is Unreachable, and only 400, 401, 404 and 422 are
        // InvalidBinding. For example, 403 or 409 falls through to Unknown.
        return ex.StatusCode switch
        {
            >= 500 => HubLicenseFailureReasonKind.Unreachable,
            400 or 401 or 404 or 422 => HubLicenseFailureReasonKind.InvalidBinding,
            _ => HubLicenseFailureReasonKind.Unknown
        };
    }

    /// <summary>
    /// Failures without an HTTP status are classed the same as server errors.
    /// </summary>
    internal static HubLicenseFailureReasonKind FromUnexpectedError()
    {
        return HubLicenseFailureReasonKind.Unreachable;
    }

    internal static bool SkipsGrace(HubLicenseFailureReasonKind kind)
    {
        return kind == HubLicenseFailureReasonKind.InvalidBinding;
    }
}
