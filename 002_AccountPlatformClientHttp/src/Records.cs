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
