/*
 * Defines a per-product status snapshot with init-only fields, including an alert kind and
 * message, plus a mutable per-binding validation record. Its settable properties keep the phase,
 * timestamps, last error, failure kind, binding, revalidation mode and timing policy together.
 */
using Models;

namespace Jalvivex.Licensing.ClientSDK;

public sealed class HubLicenseProductStatus
{
    public string ProductSlug { get; init; } = string.Empty;
    /// <summary>
    /// Nullable, unlike the binding status's subscription id, so a product status can carry no
    /// subscription.
    /// </summary>
    public Guid? IdSubscription { get; init; }
    public HubLicenseOperationalPhase Phase { get; init; }
    public HubLicenseAlertKind AlertKind { get; init; }
    public string? AlertMessage { get; init; }
    public DateTime? LastValidatedUtc { get; init; }
    public DateTime? GraceStartedUtc { get; init; }
    public DateTime? GraceEndsAtUtc { get; init; }
    public DateTime? NextRefreshDueUtc { get; init; }
    public DateTime? ValidUntilUtc { get; init; }
}

internal sealed class BindingValidationState
{
    public HubLicenseOperationalPhase Phase { get; set; }
    public DateTime? LastValidatedUtc { get; set; }
    public DateTime? GraceStartedUtc { get; set; }
    public DateTime? LastGraceReminderUtc { get; set; }
    public string? LastError { get; set; }
    /// <summary>
    /// Explicitly starts at None, so a new record reports no failure until one is assigned.
    /// </summary>
    public HubLicenseFailureReasonKind FailureReasonKind { get; set; } = HubLicenseFailureReasonKind.None;
    public HubBindingState? Binding { get; set; }
    public HubLicenseRevalidationMode RevalidationMode { get; set; }
    public HubLicenseTimingPolicyDto TimingPolicy { get; set; }
}
