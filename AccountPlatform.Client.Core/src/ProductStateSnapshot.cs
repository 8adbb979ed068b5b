/*
 * Immutable records carry the combined product, session, entitlement and license state, and the
 * outcome of applying a license, whose verification failure defaults to None.
 */
namespace AccountPlatform.Client.Core;

public sealed record ProductStateSnapshot(
    ProductContext Product,
    SessionSnapshot Session,
    EntitlementSnapshot Entitlement,
    OfflineLicense? OfflineLicense,
    CommercialEntitlementStatus CommercialStatus,
    AuthorizationAvailability Authorization,
    NetworkState Network,
    long Generation,
    long? RejectedThroughEntitlementVersion,
    long StateRevision,
    bool ClockRollbackDetected);

public sealed record LicenseApplyResult(
    LicenseApplyStatus Status,
    OfflineLicenseVerificationFailure Failure = OfflineLicenseVerificationFailure.None)
{
    /// <summary>
    /// True only for the Applied status; Failure is not consulted.
    /// </summary>
    public bool Applied => Status == LicenseApplyStatus.Applied;
}
