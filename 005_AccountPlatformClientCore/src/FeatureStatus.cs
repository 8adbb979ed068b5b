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
}

public enum AuthorizationAvailability
{
    None,
    OnlineVerified,
    OfflineAuthorized,
    RequiresOnlineVerification,
    ProductRestricted,
}
