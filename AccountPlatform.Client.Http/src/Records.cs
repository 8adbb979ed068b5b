namespace AccountPlatform.Client.Http;

/// <summary>
/// Trial and paid offline allowances are kept apart, so a trial can carry a different offline
/// limit.
/// </summary>
public sealed record ProductPolicyView(int TrialDays, int DeviceLimit, int PaidMaximumOfflineHours, int TrialMaximumOfflineHours);

public sealed record PlanView(
  Guid ProductId,
  Guid PlanId,
  int Revision,
  string Code,
  string DisplayName,
  int DurationDays,
  long PriceMinor,
  string Currency,
  string TermsVersion,
  IReadOnlyList<string> FeatureCodes,
  int DeviceLimit,
  int MaximumOfflineHours,
  bool IsForSale,
  DateTimeOffset PublishedAtUtc,
  Guid PublishedBy)
{
  /// <summary>
  /// Only a duration of exactly zero counts as perpetual; any other value, negative included, is
  /// treated as a timed plan.
  /// </summary>
  public bool IsPerpetual => DurationDays == 0;
}

public sealed record ProductCatalogView(
  Guid ProductId,
  string ProductCode,
  string DisplayName,
  ProductPolicyView Policy,
  IReadOnlyList<FeatureView> Features,
  IReadOnlyList<PlanView> Plans);

/// <summary>
/// A catalogue feature: the code the product checks and the name shown beside the plans.
/// </summary>
public sealed record FeatureView(string Code, string DisplayName);

/// <summary>
/// The signed-in account as one product sees it; Phone and DisplayName may be absent.
/// </summary>
public sealed record AccountView(Guid UserId, Guid ProductId, string? Phone, string? DisplayName);

/// <summary>
/// One product membership of the signed-in account, listed across the account's products.
/// </summary>
public sealed record MembershipSummaryView(
  Guid UserId,
  Guid ProductId,
  string ProductCode,
  string DisplayName,
  Core.CommercialEntitlementStatus Status,
  DateTimeOffset? ActiveUntilUtc,
  bool IsPerpetual);

/// <summary>
/// Trial uses counted per device; Receipt names the use that the last consume recorded.
/// </summary>
public sealed record TrialUsesView(Guid ProductId, int Limit, int Used, int Remaining, string? Receipt);
