namespace AccountPlatform.Client.Core;

public enum CommercialEntitlementStatus
{
    Unknown,
    Free,
    TrialActive,
    PaidActive,
    CompensatedActive,
    Expired,
    Revoked,
    Active,
    GraceActive,
    Suspended,
    Trial,
    GracePeriod,
    Expiring,
    GraceReadonly,
    None,
}

public enum AuthorizationAvailability
{
    None,
    OnlineVerified,
    OfflineAuthorized,
    RequiresOnlineVerification,
    ProductRestricted,
}
