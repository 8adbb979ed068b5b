/*
 * Defines the outcome and failure codes for applying an offline licence, the asynchronous verifier
 * that checks licence bytes against a context, and the kinds of tracked request.
 */
namespace AccountPlatform.Client.Core;

public enum LicenseApplyStatus
{
    Applied,
    LoginRequired,
    StaleRequest,
    Rejected,
    VerificationFailed,
    NotApplied,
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
    OfflineWindowExpired,
    CredentialNotFound,
}

public interface IOfflineLicenseVerifier
{
    /// <summary>
    /// Takes the raw licence bytes and the product, session, installation and device context that
    /// the licence must match.
    /// </summary>
    ValueTask<OfflineLicenseVerificationResult> VerifyAsync(
        ReadOnlyMemory<byte> payload,
        OfflineLicenseVerificationContext context,
        CancellationToken cancellationToken = default);
}

public enum RequestKind
{
    General,
    SignIn,
    RefreshEntitlements,
    VerifyOfflineLicense,
}
