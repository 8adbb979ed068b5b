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
