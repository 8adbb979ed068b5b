/*
 * Immutable positional records holding device, challenge and license data with no logic; equality
 * compares all field values.
 */
using AccountPlatform.Client.Core;

namespace AccountPlatform.Client.Http;

/// <summary>
/// The last four parameters are optional; when omitted, the nullable ones stay null and IsCurrent
/// false.
/// </summary>
public sealed record DeviceView(
    Guid InstallationId,
    string DisplayName,
    DateTimeOffset LastSeenUtc,
    string State,
    DateTimeOffset? OutstandingOfflineUntilUtc = null,
    bool IsCurrent = false,
    int? SelfServiceRemaining = null,
    DateTimeOffset? SelfServiceResetsAtUtc = null);

public sealed record DeviceChallengeView(Guid ChallengeId, string PayloadBase64, DateTimeOffset ExpiresAtUtc);

public sealed record DeviceLicenseView(
    string License,
    DateTimeOffset ServerTimeUtc,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset? MembershipUntilUtc,
    long EntitlementVersion,
    long PolicyVersion);
