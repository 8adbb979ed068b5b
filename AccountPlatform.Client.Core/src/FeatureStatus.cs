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
    GraceActive,
    Suspended,
    Expiring,
    GraceReadonly,
    None,
    // The membership code reads the platform's statuses under shorter names: declared last, so
    // they shift no value above.
    Active = PaidActive,
    Trial = TrialActive,
    GracePeriod = GraceActive,
}

public enum AuthorizationAvailability
{
    None,
    OnlineVerified,
    OfflineAuthorized,
    RequiresOnlineVerification,
    ProductRestricted,
}
