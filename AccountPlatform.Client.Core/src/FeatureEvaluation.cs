/*
 * Immutable result of checking one feature code: its access, commercial and authorization status,
 * and an optional expiry time.
 */
namespace AccountPlatform.Client.Core;

public sealed record FeatureEvaluation(
    string FeatureCode,
    FeatureAccessStatus Status,
    CommercialEntitlementStatus CommercialStatus,
    AuthorizationAvailability Authorization,
    DateTimeOffset? EffectiveUntil,
    bool IsKnownFeature)
{
    /// <summary>
    /// Only the Allowed status counts as allowed; every other status gives false.
    /// </summary>
    public bool IsAllowed => Status == FeatureAccessStatus.Allowed;
}
