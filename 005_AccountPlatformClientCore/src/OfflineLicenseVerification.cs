namespace AccountPlatform.Client.Core;

public enum LicenseApplyStatus
{
    Applied,
    LoginRequired,
    StaleRequest,
    Rejected,
    VerificationFailed,
}

public enum OfflineLicenseVerificationFailure
{
    None,
    InvalidSignature,
    InvalidPayload,
    UnknownKey,
    ClockRollback,
    WrongContext,
    Expired,
    Revoked,
    VerifierUnavailable,
}

public sealed record OfflineLicenseVerificationContext(
    ProductContext Product,
    SessionIdentity Session,
    string InstallationId,
    string DevicePublicKeyThumbprint);

public sealed record OfflineLicenseVerificationResult(
    OfflineLicense? License,
    OfflineLicenseVerificationFailure Failure = OfflineLicenseVerificationFailure.None)
{
    /// <summary>
    /// A licence together with any failure reason still counts as invalid.
    /// </summary>
    public bool IsValid => License is not null && Failure == OfflineLicenseVerificationFailure.None;
}

public interface IOfflineLicenseVerifier
{
    ValueTask<OfflineLicenseVerificationResult> VerifyAsync(
        ReadOnlyMemory<byte> payload,
        OfflineLicenseVerificationContext context,
        CancellationToken cancellationToken = default);
}

public sealed record LicenseApplyResult(
    LicenseApplyStatus Status,
    OfflineLicenseVerificationFailure Failure = OfflineLicenseVerificationFailure.None);

public enum RequestKind
{
    General,
    SignIn,
    RefreshEntitlements,
    VerifyOfflineLicense,
}

/// <summary>
/// Opaque ownership proof for an async completion.
/// </summary>
public sealed record RequestGenerationToken(
    string OwnerId,
    string ProductId,
    long Generation,
    long RequestId,
    RequestKind Kind,
    string? UserId,
    string? SessionId);
