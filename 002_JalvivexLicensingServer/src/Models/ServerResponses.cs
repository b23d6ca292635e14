/*
 * Request and response bodies for the licensing API: access lists, subscription licence terms,
 * portfolio views of licences, hubs and client endpoints with a summary, audit listings, and the
 * two password recovery steps. They hold settable properties only. List properties start as empty
 * lists, so a serialized answer carries an empty array instead of null. SubscriptionResponse alone
 * builds itself from entities; the portfolio and audit items add display fields, such as labels
 * and statuses, that the entity rows do not have.
 */
namespace Models;

public class UserAccessResponse
{
    public List<UserAccess> UserAccesses { get; set; } = new();
}

/// <summary>Body of the retired credentials route, which now always answers 410.</summary>
public class CreateEndpointCredentialRequest
{
}

/// <summary>
/// Empty like the request type above, so a serialized instance is an empty JSON object.
/// </summary>
public class CreateEndpointCredentialResponse
{
}

public class SubscriptionResponse
{
    public SubscriptionLicenseDto SubscriptionLicense { get; set; } = new();

    /// <summary>
    /// Copies the six licence terms field by field into a new SubscriptionLicenseDto; the
    /// subscription's own dates, name and status are not included.
    /// </summary>
    public static SubscriptionResponse FromEntity(Subscription subscription, Product product) => new()
    {
        SubscriptionLicense = new SubscriptionLicenseDto
        {
            LicenseLevel = subscription.SubscriptionLicense.LicenseLevel,
            UserLicenses = subscription.SubscriptionLicense.UserLicenses,
            DeviceLicenses = subscription.SubscriptionLicense.DeviceLicenses,
            HubLicenses = subscription.SubscriptionLicense.HubLicenses,
            StartDate = subscription.SubscriptionLicense.StartDate,
            EndDate = subscription.SubscriptionLicense.EndDate,
        },
    };
}

public class LicensingPortfolioSummaryResponse
{
    public int TotalLicenses { get; set; }
    public int InUseCount { get; set; }
    public int AvailableCount { get; set; }
    public int ExpiringSoonCount { get; set; }
}

public class LicensingPortfolioItemResponse
{
    public Guid IdSubscription { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public Guid IdProduct { get; set; }
    public string ProductSlug { get; set; } = string.Empty;
    public string ProductLabel { get; set; } = string.Empty;
    public string LicenseLevel { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime ValidFrom { get; set; }
    public DateTime? ValidUntil { get; set; }
    public DateTime? NextRenewal { get; set; }
    public bool AutoRenewal { get; set; }
    public int HubLicenses { get; set; }
    public int ActiveHubCount { get; set; }
    public int DeviceLicenses { get; set; }
    public int AttachedClientCount { get; set; }
    /// <summary>
    /// Nullable, unlike the hub and device counts, so an item can carry no user-seat figure.
    /// </summary>
    public int? UserLicenses { get; set; }
    public List<ProductCustomLicenseFieldResponse> CustomLicenseFields { get; set; } = new();
    public SubscriptionLicenseDto? SubscriptionLicense { get; set; }
}

public class LicensingPortfolioResponse
{
    public LicensingPortfolioSummaryResponse Summary { get; set; } = new();
    public List<LicensingPortfolioItemResponse> Licenses { get; set; } = new();
}

public class LicensingHubPortfolioItemResponse
{
    public Guid IdHubBinding { get; set; }
    public string HubInstanceId { get; set; } = string.Empty;
    public string? HubInstallId { get; set; }
    public Guid IdSubscription { get; set; }
    public string LicenseDisplayName { get; set; } = string.Empty;
    public Guid IdProduct { get; set; }
    public string ProductSlug { get; set; } = string.Empty;
    public string ProductLabel { get; set; } = string.Empty;
    public int ClientsOnHub { get; set; }
    public DateTime BoundAt { get; set; }
    public string? BoundIpAddress { get; set; }
    public DateTime LastSyncAt { get; set; }
    public string Status { get; set; } = string.Empty;
}

public class LicensingClientPortfolioItemResponse
{
    public Guid IdEndpoint { get; set; }
    public string MachineId { get; set; } = string.Empty;
    public Guid IdSubscription { get; set; }
    public string LicenseDisplayName { get; set; } = string.Empty;
    public Guid IdProduct { get; set; }
    public string ProductSlug { get; set; } = string.Empty;
    public string ProductLabel { get; set; } = string.Empty;
    /// <summary>
    /// The hub fields are nullable because an endpoint need not have a hub binding, as
    /// Endpoint.IdHubBinding shows.
    /// </summary>
    public string? HubInstanceId { get; set; }
    public string? HubInstallId { get; set; }
    public string? HubBoundIpAddress { get; set; }
    public DateTime AttachedAt { get; set; }
    public DateTime LastSyncAt { get; set; }
    public string Status { get; set; } = string.Empty;
}

public class LicensingAuditItemResponse
{
    public Guid Id { get; set; }
    public string Operation { get; set; } = string.Empty;
    /// <summary>
    /// EventLabel and Details are display text that sits beside the raw Operation and DetailJson
    /// values.
    /// </summary>
    public string EventLabel { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    public Guid? IdHubBinding { get; set; }
    public Guid? IdEndpoint { get; set; }
    public Guid? IdUser { get; set; }
    public string? UserEmail { get; set; }
    public string? CorrelationId { get; set; }
    public string? ClientIpAddress { get; set; }
    public string? DetailJson { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class LicensingAuditListResponse
{
    public List<LicensingAuditItemResponse> Items { get; set; } = new();
}

public class PasswordRecoveryRequest
{
    public string Email { get; set; } = string.Empty;
}

public class PasswordRecoveryRequestResponse
{
    /// <summary>
    /// PasswordRecoveryApi returns the same fixed sentence whether or not the address matched an
    /// account.
    /// </summary>
    public string Message { get; set; } = string.Empty;
}

public class PasswordRecoveryConfirmRequest
{
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// The six-digit code from the recovery mail; ConfirmRecovery trims it before comparing.
    /// </summary>
    public string Code { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}

public class PasswordRecoveryConfirmResponse
{
    /// <summary>
    /// ConfirmRecovery only sets this to true; a refused confirmation throws
    /// PasswordRecoveryException instead.
    /// </summary>
    public bool PasswordChanged { get; set; }
}
