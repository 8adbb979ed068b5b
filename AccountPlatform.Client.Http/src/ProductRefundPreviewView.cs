/*
 * Immutable record holding a product refund preview, pairing the order amount with timeline lists
 * before and after; RemovesPerpetual defaults to false when omitted.
 */
using AccountPlatform.Client.Core;

namespace AccountPlatform.Client.Http;

public sealed record ProductRefundPreviewView(
    Guid UserId,
    Guid ProductId,
    Guid OrderId,
    long AmountMinor,
    string Currency,
    double RemovedDays,
    long EntitlementVersion,
    DateTimeOffset PreviewedAtUtc,
    IReadOnlyList<RefundTimelineView> Before,
    IReadOnlyList<RefundTimelineView> After,
    DateTimeOffset? OutstandingOfflineUntilUtc,
    bool RemovesPerpetual = false);
