using Models;

namespace Jalvivex.Licensing.ClientSDK;

/// <summary>Products the hub licenses and the timings used until the server sends its own policy.</summary>
public sealed class HubLicenseValidationOptions
{
    private static readonly HubLicenseTimingPolicyDto Defaults = HubLicenseTimingDefaults.OnlineDefault();

    public List<string> HubProductSlugs { get; set; } = new();
    public TimeSpan ValidationTtl { get; set; } = TimeSpan.FromMinutes(Defaults.ValidationTtlMinutes);
    public TimeSpan RefreshSkew { get; set; } = TimeSpan.FromMinutes(Defaults.RefreshSkewMinutes);
    public TimeSpan GracePeriod { get; set; } = TimeSpan.FromMinutes(Defaults.GracePeriodMinutes);
    public TimeSpan ReminderInterval { get; set; } = TimeSpan.FromMinutes(Defaults.ReminderIntervalMinutes);

    public void Validate()
    {
        if (HubProductSlugs.Any(string.IsNullOrWhiteSpace))
            throw new InvalidOperationException("HubProductSlugs must not contain blank entries.");
        if (ValidationTtl <= TimeSpan.Zero || GracePeriod < TimeSpan.Zero || ReminderInterval <= TimeSpan.Zero)
            throw new InvalidOperationException("Hub license timings must be positive.");
        if (RefreshSkew < TimeSpan.Zero || RefreshSkew >= ValidationTtl)
            throw new InvalidOperationException("RefreshSkew must be at least zero and shorter than ValidationTtl.");
    }
}

public static class HubLicenseValidity
{
    /// <summary>Same window as the server's portfolio ExpiringSoon status.</summary>
    private const int ExpiringSoonDays = 30;

    public static DateTime? ResolveValidUntil(HubBindingState? binding) => binding?.LicenseAssertion?.ValidUntil;

    public static bool IsExpiringSoon(DateTime? validUntil, DateTime utcNow) =>
        validUntil is { } until && until <= utcNow.AddDays(ExpiringSoonDays);
}
