using AccountPlatform.Client.Http;
using AccountPlatform.Client.Windows;

namespace Lanlemex.Membership;

/// <summary>
/// Holds the proof a device sends to sign in; the thumbprint identifies the public key alongside
/// it.
/// </summary>
public sealed record MembershipAttestation(
    string License,
    string InstallationId,
    string DevicePublicKeyPem,
    string DevicePublicKeyThumbprint,
    string Signature);

/// <summary>
/// Pairs the granted entitlement with the device licence obtained in the same sign-in.
/// </summary>
public sealed record MembershipAuthorizationResult(
    ProductEntitlementView Entitlement,
    DeviceLicenseAcquisition Device);

/// <summary>
/// The SMS code that the sign-in page sent: which challenge it answers, when a new code may be
/// asked for, and, for a simulated send in test environments, the code itself.
/// </summary>
public sealed record SmsLoginReceipt(string ChallengeId, DateTimeOffset ResendAllowedUtc, bool IsSimulation, string? TestCode);

/// <summary>
/// What the sign-in page asks of the user: whether SMS sign-in is offered, the terms version to
/// accept, and the receipt of a code already sent.
/// </summary>
public sealed record SmsLoginInteraction(SmsLoginReceipt? Receipt, bool SmsAvailable, string? TermsVersion);

/// <summary>
/// A refusal of the SMS sign-in step; its message is shown to the user as it is.
/// </summary>
public sealed class SmsLoginException(string message) : Exception(message);
