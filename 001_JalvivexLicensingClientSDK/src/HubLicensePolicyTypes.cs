/*
 * Declares three plain enums for hub licensing (alert kinds, operational phases and failure reason
 * kinds); the default zero value of each is None, NotBound and None.
 */
namespace Jalvivex.Licensing.ClientSDK;

public enum HubLicenseAlertKind
{
    None,
    ExpiringSoon,
    RevalidationGrace,
    RevalidationDenied,
    NotLicensed
}

public enum HubLicenseOperationalPhase
{
    NotBound,
    Valid,
    Grace,
    Denied
}

public enum HubLicenseFailureReasonKind
{
    None,
    InvalidBinding,
    Unreachable,
    Unknown
}
