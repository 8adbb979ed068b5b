/*
 * Immutable records that carry payment results for the HTTP client; the query view nests an
 * attempt view beside order, payment and fulfillment statuses.
 */
namespace AccountPlatform.Client.Http;

public sealed record DevelopmentPaymentView(
    Guid InboxId,
    Guid OrderId,
    bool IsReplay);

/// <summary>
/// AmountMinor is a whole-number long, not a decimal; CodeUrl is optional and defaults to null when
/// left out.
/// </summary>
public sealed record ProductPaymentAttemptView(
    Guid Id,
    Guid UserId,
    Guid ProductId,
    Guid OrderId,
    string Provider,
    string Channel,
    string MerchantProfileReference,
    int RouteVersion,
    string Environment,
    string Status,
    string? ProviderTransactionId,
    long AmountMinor,
    string Currency,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset? LastQueriedAtUtc,
    DateTimeOffset? ClosedAtUtc,
    bool IsReplay,
    string? CodeUrl = null);

public sealed record ProductPaymentQueryView(
    ProductPaymentAttemptView Attempt,
    string OrderStatus,
    string PaymentStatus,
    string FulfillmentStatus,
    bool RequiresOperatorReview);
