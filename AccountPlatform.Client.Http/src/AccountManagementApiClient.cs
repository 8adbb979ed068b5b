/*
 * Declares two immutable positional records holding a product entitlement and a product order.
 * They carry no logic beyond record value equality, except that the order derives its perpetual
 * flag from its duration.
 */
using AccountPlatform.Client.Core;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AccountPlatform.Client.Http;

/// <summary>
/// IsPerpetual defaults to false when a caller leaves it out of the constructor.
/// </summary>
public sealed record ProductEntitlementView(
    Guid UserId,
    Guid ProductId,
    CommercialEntitlementStatus Status,
    DateTimeOffset? ActiveFromUtc,
    DateTimeOffset? ActiveUntilUtc,
    DateTimeOffset? ScheduledThroughUtc,
    IReadOnlyList<string> FeatureCodes,
    int DeviceLimit,
    int MaximumOfflineHours,
    long Version,
    bool IsReplay,
    bool IsPerpetual = false);

public sealed record ProductOrderView(
    Guid Id,
    Guid UserId,
    Guid ProductId,
    Guid PlanId,
    int PlanRevision,
    string Status,
    long PriceMinor,
    string Currency,
    int DurationDays,
    string TermsVersion,
    IReadOnlyList<string> FeatureCodes,
    int DeviceLimit,
    int MaximumOfflineHours,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? PaidAtUtc,
    DateTimeOffset? RefundedAtUtc,
    bool IsReplay,
    string PaymentStatus,
    string FulfillmentStatus,
    string RefundStatus,
    string OrderStatus)
{
    /// <summary>
    /// Computed rather than stored: a DurationDays of 0 gives true, and 30 gives false.
    /// </summary>
    public bool IsPerpetual => DurationDays == 0;
}
