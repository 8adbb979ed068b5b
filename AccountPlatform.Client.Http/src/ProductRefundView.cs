/*
 * Immutable positional record holding one refund's identifiers, amount, status and timestamps,
 * compared by value across every field.
 */
using System;

namespace AccountPlatform.Client.Http;

/// <summary>
/// The last six parameters are optional: SubmissionCount defaults to zero and the other five to
/// null.
/// </summary>
public sealed record ProductRefundView(
    Guid Id,
    Guid UserId,
    Guid ProductId,
    Guid OrderId,
    long AmountMinor,
    string Currency,
    string Status,
    string Reason,
    DateTimeOffset RequestedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    bool IsReplay,
    string? ProviderRefundId = null,
    string? ProviderStatus = null,
    int SubmissionCount = 0,
    DateTimeOffset? SubmittedAtUtc = null,
    DateTimeOffset? LastQueriedAtUtc = null,
    string? FailureReason = null);
