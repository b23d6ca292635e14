namespace Models;

/// <summary>How a hub keeps its licence confirmed; a new state starts in online validation.</summary>
public enum HubLicenseRevalidationMode
{
    OnlineSignedValidation = 0,
    OfflineSignedLicense = 1,
    OfflineGracePeriod = 2
}

public class HubLicenseTimingPolicyDto
{
    public int ValidationTtlMinutes { get; set; }
    public int RefreshSkewMinutes { get; set; }
    public int GracePeriodMinutes { get; set; }
    public int ReminderIntervalMinutes { get; set; }
}

public static class HubLicenseTimingDefaults
{
    /// <summary>60 min TTL, 5 min refresh skew, 24 h grace, hourly grace reminders.</summary>
    public static HubLicenseTimingPolicyDto OnlineDefault() => new()
    {
        ValidationTtlMinutes = 60,
        RefreshSkewMinutes = 5,
        GracePeriodMinutes = 1440,
        ReminderIntervalMinutes = 60,
    };
}
