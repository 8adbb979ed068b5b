/*
 * Immutable types check entitlement data and offline license claims when they are constructed. Any
 * instance that exists therefore already holds non-blank identifiers, non-negative versions and
 * consistent time bounds, and a failed check throws before an object is returned. Feature lists
 * are copied into frozen ordinal sets, so later changes to the caller's collection do not reach
 * the record. A verification context bundles the product, session, installation and device
 * thumbprint that a license is checked against. The result type pairs a validity flag with either
 * the license or a failure reason.
 */
namespace AccountPlatform.Client.Core;

using System.Collections.Frozen;

public sealed record EntitlementSnapshot
{
    public EntitlementSnapshot(
        string productId,
        string userId,
        string sessionId,
        long entitlementVersion,
        CommercialEntitlementStatus status,
        DateTimeOffset? membershipUntil,
        IEnumerable<string> activeFeatures,
        bool productRestricted = false,
        DateTimeOffset? serverUtcNow = null,
        bool isPerpetual = false)
    {
        ProductId = Require(productId, nameof(productId));
        UserId = Require(userId, nameof(userId));
        SessionId = Require(sessionId, nameof(sessionId));
        ArgumentOutOfRangeException.ThrowIfNegative(entitlementVersion);

        // Active, GraceActive and Suspended need an end time unless the membership is perpetual,
        // while other statuses may omit it. For example, status Active with a null end and
        // isPerpetual false throws here.
        if (membershipUntil is null
            && !isPerpetual
            && status is CommercialEntitlementStatus.Active or CommercialEntitlementStatus.GraceActive or CommercialEntitlementStatus.Suspended)
        {
            throw new ArgumentException("An active entitlement needs an end time.", nameof(membershipUntil));
        }

        EntitlementVersion = entitlementVersion;
        Status = status;
        MembershipUntil = membershipUntil;
        ActiveFeatures = CopyFeatures(activeFeatures);
        ProductRestricted = productRestricted;
        ServerUtcNow = serverUtcNow;

        // This runs after the other properties are set, but a throw still means no instance is
        // returned. A non-perpetual snapshot can still lack an end time when its status is outside
        // the three listed above.
        if (isPerpetual && membershipUntil is not null)
        {
            throw new ArgumentException("A perpetual membership must have no end time.", nameof(membershipUntil));
        }

        IsPerpetual = isPerpetual;
    }

    public string ProductId { get; }
    public string UserId { get; }
    public string SessionId { get; }
    public long EntitlementVersion { get; }
    public CommercialEntitlementStatus Status { get; }
    public DateTimeOffset? MembershipUntil { get; }
    public bool IsPerpetual { get; }
    public IReadOnlySet<string> ActiveFeatures { get; }
    public bool ProductRestricted { get; }
    public DateTimeOffset? ServerUtcNow { get; }

    /// <summary>
    /// Null, empty and whitespace-only values all fail, and the parameter name is reported in the
    /// exception.
    /// </summary>
    private static string Require(string value, string name) =>
        string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("A value is required.", name) : value;

    /// <summary>
    /// The ordinal comparer makes feature lookups case-sensitive, so "Export" and "export" are two
    /// different features. Duplicate entries collapse into one.
    /// </summary>
    private static FrozenSet<string> CopyFeatures(IEnumerable<string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return values.ToFrozenSet(StringComparer.Ordinal);
    }
}

public sealed record OfflineLicense
{
    public OfflineLicense(
        string issuer,
        string audience,
        string keyId,
        string userId,
        string productId,
        string clientId,
        string sessionId,
        string installationId,
        string devicePublicKeyThumbprint,
        DateTimeOffset issuedAt,
        DateTimeOffset notBefore,
        DateTimeOffset expiresAt,
        DateTimeOffset? membershipUntil,
        long entitlementVersion,
        long policyVersion,
        IEnumerable<string> activeFeatures,
        int activeDeviceLimit,
        bool isTrial = false,
        bool isPerpetual = false)
    {
        Issuer = Require(issuer, nameof(issuer));
        Audience = Require(audience, nameof(audience));
        KeyId = Require(keyId, nameof(keyId));
        UserId = Require(userId, nameof(userId));
        ProductId = Require(productId, nameof(productId));
        ClientId = Require(clientId, nameof(clientId));
        SessionId = Require(sessionId, nameof(sessionId));
        InstallationId = Require(installationId, nameof(installationId));
        DevicePublicKeyThumbprint = Require(devicePublicKeyThumbprint, nameof(devicePublicKeyThumbprint));

        // Equal instants pass these ordering checks, so a license issued and expiring at the same
        // moment is accepted.
        if (expiresAt < issuedAt) throw new ArgumentException("The expiry must be after issuance.", nameof(expiresAt));
        if (notBefore > expiresAt) throw new ArgumentException("Not-before must be before expiry.", nameof(notBefore));
        // A null membershipUntil compares as false through the lifted operator, so it passes here
        // and is handled by the next check instead.
        if (membershipUntil < notBefore) throw new ArgumentException("Membership end must be after not-before.", nameof(membershipUntil));
        // A missing end time must match the perpetual flag in both directions. Perpetual with an
        // end date throws, and non-perpetual with a null end also throws.
        if (isPerpetual != membershipUntil is null) throw new ArgumentException("Only an explicit perpetual membership can have no end time.", nameof(membershipUntil));
        ArgumentOutOfRangeException.ThrowIfNegative(entitlementVersion);
        ArgumentOutOfRangeException.ThrowIfNegative(policyVersion);
        // Zero is accepted as a device limit; only negative values throw.
        ArgumentOutOfRangeException.ThrowIfNegative(activeDeviceLimit);

        IssuedAt = issuedAt;
        NotBefore = notBefore;
        ExpiresAt = expiresAt;
        MembershipUntil = membershipUntil;
        EntitlementVersion = entitlementVersion;
        PolicyVersion = policyVersion;
        // A null feature list is detected only after every earlier check has passed, so other
        // invalid arguments are reported first.
        ActiveFeatures = (activeFeatures ?? throw new ArgumentNullException(nameof(activeFeatures))).ToFrozenSet(StringComparer.Ordinal);
        ActiveDeviceLimit = activeDeviceLimit;
        IsTrial = isTrial;
        IsPerpetual = isPerpetual;
    }

    public string Issuer { get; }
    public string Audience { get; }
    public string KeyId { get; }
    public string UserId { get; }
    public string ProductId { get; }
    public string ClientId { get; }
    public string SessionId { get; }
    public string InstallationId { get; }
    public string DevicePublicKeyThumbprint { get; }
    public DateTimeOffset IssuedAt { get; }
    public DateTimeOffset NotBefore { get; }
    public DateTimeOffset ExpiresAt { get; }
    public DateTimeOffset? MembershipUntil { get; }
    public bool IsPerpetual { get; }
    public long EntitlementVersion { get; }
    public long PolicyVersion { get; }
    public IReadOnlySet<string> ActiveFeatures { get; }
    public int ActiveDeviceLimit { get; }
    public bool IsTrial { get; }

    private static string Require(string value, string name) =>
        string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("A value is required.", name) : value;
}

public sealed record OfflineLicenseVerificationContext(
    ProductContext Product,
    SessionIdentity Session,
    string InstallationId,
    string DevicePublicKeyThumbprint);

public sealed class OfflineLicenseVerificationResult
{
    /// <summary>
    /// The constructor is private, so the two factories below are the only way to build a result,
    /// and they keep the flag, license and failure consistent.
    /// </summary>
    private OfflineLicenseVerificationResult(
        bool isValid,
        OfflineLicense? license,
        OfflineLicenseVerificationFailure failure)
    {
        IsValid = isValid;
        License = license;
        Failure = failure;
    }

    public bool IsValid { get; }
    public OfflineLicense? License { get; }
    public OfflineLicenseVerificationFailure Failure { get; }

    public static OfflineLicenseVerificationResult Valid(OfflineLicense license) =>
        new(true, license ?? throw new ArgumentNullException(nameof(license)), OfflineLicenseVerificationFailure.None);

    /// <summary>
    /// Rejecting None ensures that every invalid result carries a concrete reason, while None is
    /// reserved for Valid.
    /// </summary>
    public static OfflineLicenseVerificationResult Invalid(OfflineLicenseVerificationFailure failure) =>
        failure == OfflineLicenseVerificationFailure.None
            ? throw new ArgumentOutOfRangeException(nameof(failure))
            : new(false, null, failure);
}
