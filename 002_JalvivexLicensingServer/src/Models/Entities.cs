/*
 * Row classes for the licensing database, with settable properties and no behaviour: users and
 * their per-subscription access levels, products and their hub licence policy, subscriptions with
 * embedded licence terms, hub bindings, client attach grants, endpoints and audit entries. Rows
 * refer to each other through Guid IdX fields, not object references. Subscription alone nests
 * another class and creates it up front, so SubscriptionLicense is not null after construction.
 */
namespace Models;

// Rows of the licensing database (see DBMS.Schema). All DateTime values are UTC.

public class User
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
}

public class UserAccess
{
    public Guid IdUser { get; set; }
    public Guid IdSubscription { get; set; }
    /// <summary>
    /// Read straight from user_access; UserAccessRepository.GetAccessLevel throws when the row is
    /// missing rather than returning 0.
    /// </summary>
    public int AccessLevel { get; set; }
}

public class Product
{
    public Guid Id { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool UsesClientSeats { get; set; }
}

public class ProductHubLicensePolicy
{
    public Guid IdProduct { get; set; }
    public HubLicenseRevalidationMode RevalidationMode { get; set; }
    public int? ValidationTtlMinutes { get; set; }
    public int? RefreshSkewMinutes { get; set; }
    public int? GracePeriodMinutes { get; set; }
    public int? ReminderIntervalMinutes { get; set; }
}

public enum SuspensionStatus
{
    NotSuspended = 0,
    Suspended = 1
}

public class Subscription
{
    public Guid Id { get; set; }
    public Guid IdProduct { get; set; }
    /// <summary>
    /// Optional; LicensingCatalogue.ResolveDisplayName builds a label from Id when this is blank.
    /// </summary>
    public string? Name { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public SuspensionStatus SuspensionStatus { get; set; }
    public bool AutoRenewal { get; set; }
    public SubscriptionLicense SubscriptionLicense { get; set; } = new();
}

public class SubscriptionLicense
{
    public string LicenseLevel { get; set; } = string.Empty;
    public int UserLicenses { get; set; }
    public int DeviceLicenses { get; set; }
    public int HubLicenses { get; set; }

    /// <summary><c>default</c> when the licence has no start date of its own.</summary>
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}

public class HubBinding
{
    public Guid Id { get; set; }
    public Guid IdSubscription { get; set; }
    public string HubInstanceId { get; set; } = string.Empty;
    public string? HubInstallId { get; set; }
    public DateTime BoundAt { get; set; }
    public string? BoundIpAddress { get; set; }
    public DateTime? ReleasedAt { get; set; }
}

public class ClientAttachGrant
{
    public Guid Id { get; set; }
    public Guid IdSubscription { get; set; }
    public Guid IdHubBinding { get; set; }
    public string GrantScope { get; set; } = string.Empty;
    public string? Label { get; set; }
    public int? MaxUses { get; set; }
    public int UseCount { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? RevokedAt { get; set; }
}

public class Endpoint
{
    public Guid Id { get; set; }
    public Guid IdSubscription { get; set; }
    public string MachineId { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so an endpoint can exist without a hub binding.
    /// </summary>
    public Guid? IdHubBinding { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class LicensingAuditEntry
{
    public Guid Id { get; set; }
    public Guid IdSubscription { get; set; }
    public string Operation { get; set; } = string.Empty;

    /// <summary>"success" or "denied".</summary>
    public string Outcome { get; set; } = string.Empty;
    /// <summary>
    /// LicensingAuditHelper sets this only on denied rows; success rows leave it null.
    /// </summary>
    public string? Reason { get; set; }
    public Guid? IdHubBinding { get; set; }
    public Guid? IdEndpoint { get; set; }
    public Guid? IdUser { get; set; }
    /// <summary>
    /// Filled by LicensingAuditHelper from LicensingRequestContext, as is ClientIpAddress unless
    /// the caller passes an IP.
    /// </summary>
    public string? CorrelationId { get; set; }
    public string? ClientIpAddress { get; set; }
    /// <summary>
    /// JSON written with web defaults, or null when a success row has no details.
    /// </summary>
    public string? DetailJson { get; set; }
    public DateTime CreatedAt { get; set; }
}
