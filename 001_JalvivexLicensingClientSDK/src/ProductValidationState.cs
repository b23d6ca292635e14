/*
 * Holds one product's mutable validation state as plain settable properties with no logic; the
 * nullable fields stay null until assigned.
 */
using Models;

namespace Jalvivex.Licensing.ClientSDK;

internal sealed class ProductValidationState
{
    public HubLicenseOperationalPhase Phase { get; set; }
    public DateTime? LastValidatedUtc { get; set; }
    public DateTime? GraceStartedUtc { get; set; }
    public DateTime? LastGraceReminderUtc { get; set; }
    public string? LastError { get; set; }
    public HubBindingState? Binding { get; set; }
    public HubLicenseRevalidationMode RevalidationMode { get; set; }
    /// <summary>
    /// Starts as null despite its non-nullable type, so it must be assigned before it is read.
    /// </summary>
    public HubLicenseTimingPolicyDto TimingPolicy { get; set; } = null!;
}
