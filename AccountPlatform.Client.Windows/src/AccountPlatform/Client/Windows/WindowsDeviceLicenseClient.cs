/*
 * Obtains and keeps a device license for the signed-in user. Registration and renewal have the
 * server issue a challenge, sign it with the device key, and verify and apply the returned
 * license. The license is then stored in per-scope protected storage together with a trusted-time
 * checkpoint. A later restore reapplies that stored license offline only while the clock has not
 * gone behind the checkpoint. Acquisition, restore, checkpointing, clearing and sign-out cleanup
 * all pass through one single-slot semaphore, so their reads and writes of the shared store
 * entries never interleave.
 */
namespace AccountPlatform.Client.Windows;

using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using AccountPlatform.Client.Core;
using AccountPlatform.Client.Http;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Coordinates Windows device-license acquisition inside one SDK-owned identity,
/// session, product, client, and server-authorization operation.
/// </summary>
/// <param name="session">Authenticated SDK-owned caller OIDC session.</param>
/// <param name="deviceIdentity">Current-user-owned device identity service.</param>
/// <param name="protectedStore">Current-user/product/environment-scoped Protected Data store.</param>
/// <param name="clock">Clock used only for protected elapsed-time checks.</param>
public sealed partial class WindowsDeviceLicenseClient(ProductOidcSession session,
    WindowsDeviceIdentity deviceIdentity, WindowsProtectedStore protectedStore, TimeProvider? clock = null) : IDisposable {
    /// <summary>
    /// Store entry name for the checkpoint, kept as decimal Unix-seconds text that the private
    /// CheckpointAsync writes and ReadTrustedTimeAsync parses.
    /// </summary>
    private const string TrustedTimeName = "trusted-time-high-watermark";
    private readonly ProductOidcSession session = session ?? throw new ArgumentNullException(nameof(session));
    private readonly WindowsDeviceIdentity deviceIdentity =
        deviceIdentity ?? throw new ArgumentNullException(nameof(deviceIdentity));
    private readonly WindowsProtectedStore store =
        protectedStore ?? throw new ArgumentNullException(nameof(protectedStore));
    /// <summary>
    /// Defaults to the system clock when none is given; every current-time reading in this class
    /// comes from here, so a supplied TimeProvider controls all elapsed-time checks.
    /// </summary>
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    /// <summary>
    /// Single-slot gate: it is taken by every method that touches the store entries, so a restore,
    /// checkpoint or cleanup cannot run between an acquisition's license write and its checkpoint
    /// write.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);

    /// <summary>
    /// Registers this device, proves the Windows public key, applies the online
    /// license response, and persists offline material after complete verification.
    /// </summary>
    /// <param name="displayName">Short desktop diagnostic display name.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Completed acquisition result.</returns>
    public Task<DeviceLicenseAcquisition> RegisterAsync(string displayName, CancellationToken cancellationToken = default) =>
        ExecuteAsync(ProductSessionOperations.RegisterDevice, displayName, cancellationToken);

    /// <summary>
    /// Proves the existing device key and obtains a refreshed license/offline pair.
    /// </summary>
    public Task<DeviceLicenseAcquisition> RenewAsync(string displayName, CancellationToken cancellationToken = default) =>
        ExecuteAsync(ProductSessionOperations.RenewDeviceLicense, displayName, cancellationToken);

    /// <summary>
    /// Ensures this device is authorized without replacing a revoked device identity.
    /// </summary>
    public Task<DeviceLicenseAcquisition> EnsureAuthorizedAsync(string displayName,
        CancellationToken cancellationToken = default) =>
        EnsureAuthorizedAsync(displayName, false, cancellationToken);

    /// <summary>
    /// Restores the last offline license only when the clock elapsed-time proof is
    /// current and the stored snapshot still matches the signed-in identity.
    /// </summary>
    public async Task<LicenseApplyResult> RestoreCachedLicenseAsync(CancellationToken cancellationToken = default) {
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            using ProductSessionOperation operation = session.BeginOperation(cancellationToken);
            // The "D" form is the one the session snapshot holds, so every path, cleanup included,
            // lands on the same scope.
            CredentialScope scope = GetScope(operation.UserId.ToString("D"));
            // A missing or unreadable checkpoint comes back as null and is treated like a clock
            // that moved backwards: with last at 1000 seconds and now at 990, the cached license
            // is refused as OfflineWindowExpired.
            DateTimeOffset? last = await ReadTrustedTimeAsync(scope, operation.Token).ConfigureAwait(false);
            if (!last.HasValue || _clock.GetUtcNow() < last.Value) {
                return new LicenseApplyResult(LicenseApplyStatus.NotApplied,
                    OfflineLicenseVerificationFailure.OfflineWindowExpired);
            }
            // The device identity supplies the installation id and key thumbprint that the stored
            // license is verified against.
            DeviceIdentityInfo device = await deviceIdentity.GetOrCreateAsync(scope, operation.Token).ConfigureAwait(false);
            byte[]? offline = await store.ReadAsync(scope, OfflineName, operation.Token).ConfigureAwait(false);
            if (offline is null) {
                return new LicenseApplyResult(LicenseApplyStatus.NotApplied,
                    OfflineLicenseVerificationFailure.CredentialNotFound);
            }
            // The license bytes read from the store are zeroed in the finally, whether
            // verification succeeds or throws.
            try {
                LicenseApplyResult result = await session.State.VerifyAndApplyOfflineLicenseAsync(offline,
                    device.InstallationId, device.PublicKeyThumbprint, operation.Token).ConfigureAwait(false);
                session.ValidateOperation(operation);
                if (result.Applied) {
                    // Taking the larger of the old checkpoint and a fresh clock reading keeps the
                    // checkpoint from moving backwards; with last 1000 and now 1250, it becomes
                    // 1250.
                    await CheckpointAsync(scope, MaximumTime(last.Value, _clock.GetUtcNow()), operation.Token)
                        .ConfigureAwait(false);
                }
                return result;
            }
            finally { CryptographicOperations.ZeroMemory(offline); }
        }
        finally { _operationGate.Release(); }
    }

    /// <summary>
    /// Synchronously removes the current user-scope offline material for local
    /// clean-account cleanup. Server authorization still requires a fresh online proof.
    /// </summary>
    public void ClearCachedLicense() {
        // The operation gate is taken (synchronously) so an acquisition in progress cannot write
        // the license and checkpoint back after they were cleared.
        _operationGate.Wait();
        try {
            SessionSnapshot? snapshot = session.State.CurrentSession;
            // With no current session there is no user scope to build, so nothing is deleted.
            if (snapshot is not null) DeleteAll(GetScope(snapshot.UserId));
        }
        finally { _operationGate.Release(); }
    }

    /// <summary>
    /// Clears authenticated session plus current user/product/environment Windows
    /// license material.
    /// </summary>
    public async Task SignOutAsync(CancellationToken cancellationToken = default) =>
        await session.SignOutWithLocalCleanupAsync(CleanupDeviceUserLocalStateAsync, cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Advances the protected trusted-time checkpoint to the current clock time when
    /// an earlier checkpoint exists and the clock has not moved behind it.
    /// </summary>
    public async Task CheckpointAsync(CancellationToken cancellationToken = default) {
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            using ProductSessionOperation operation = session.BeginOperation(cancellationToken);
            CredentialScope scope = GetScope(operation.UserId.ToString("D"));
            DateTimeOffset? last = await ReadTrustedTimeAsync(scope, operation.Token).ConfigureAwait(false);
            // Unlike RestoreCachedLicenseAsync, a missing checkpoint or a backward clock here
            // throws instead of returning a status.
            if (!last.HasValue)
                throw new InvalidOperationException("No trusted time checkpoint is available.");
            DateTimeOffset now = _clock.GetUtcNow();
            if (now < last.Value)
                throw new InvalidOperationException("The system clock is behind the trusted time checkpoint.");
            await CheckpointAsync(scope, now, operation.Token).ConfigureAwait(false);
            session.ValidateOperation(operation);
        }
        finally { _operationGate.Release(); }
    }

    /// <summary>
    /// Sign-out callback: with no previous session there is no scope to clear, though
    /// CleanupLocalAsync still takes and releases the gate.
    /// </summary>
    private Task CleanupDeviceUserLocalStateAsync(SessionIdentity? previousSession,
        CancellationToken cancellationToken) =>
        CleanupLocalAsync(previousSession is null ? null : GetScope(previousSession.UserId));

    private async Task<DeviceLicenseAcquisition> ExecuteAsync(string operationName, string displayName,
        CancellationToken cancellationToken) {
        // A null, empty or whitespace display name is rejected before the gate is awaited.
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            using ProductSessionOperation operation = session.BeginOperation(cancellationToken);
            // The session operation is disposed after the inner call completes, and before the
            // gate is released.
            return await ExecuteAsync(operationName, displayName, operation).ConfigureAwait(false);
        }
        finally { _operationGate.Release(); }
    }

    private async Task<DeviceLicenseAcquisition> ExecuteAsync(string operationName, string displayName,
        ProductSessionOperation operation) {
        CredentialScope scope = GetScope(operation.UserId.ToString("D"));
        DeviceIdentityInfo device = await deviceIdentity.GetOrCreateAsync(scope, operation.Token).ConfigureAwait(false);
        // Guid.Parse throws FormatException if the stored installation id is not a GUID.
        Guid installationId = Guid.Parse(device.InstallationId);
        // Only the registration operation sends the public key PEM; every other operation name
        // passes null.
        DeviceChallengeView challenge = await session.Api.CreateDeviceChallengeAsync(installationId,
            operationName, operationName == ProductSessionOperations.RegisterDevice ? device.PublicKeyPem : null,
            displayName, operation.Token).ConfigureAwait(false);
        byte[] payload;
        try {
            payload = Convert.FromBase64String(challenge.PayloadBase64);
        } catch (FormatException ex) {
            throw new InvalidDataException("Windows.Device.InvalidProtocolPayload", ex);
        }
        // The decoded challenge must be 1 to 16384 bytes long. A 0-byte or 16385-byte payload,
        // like malformed base64, becomes an InvalidDataException before anything is signed.
        if (payload.Length is 0 or > 16 * 1024)
            throw new InvalidDataException("Windows.Device.InvalidProtocolPayload");
        string signature;
        try {
            signature = await deviceIdentity.SignChallengeAsync(scope, payload, operation.Token).ConfigureAwait(false);
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
        DeviceLicenseView license = await session.Api.CompleteDeviceProofAsync(challenge.ChallengeId, signature,
            operation.Token).ConfigureAwait(false);
        // The license text in UTF-8 is both what gets verified now and what gets stored for a
        // later offline restore.
        byte[] offline = Encoding.UTF8.GetBytes(license.License);
        try {
            LicenseApplyResult result = await session.State.VerifyAndApplyOfflineLicenseAsync(offline,
                device.InstallationId, device.PublicKeyThumbprint, operation.Token).ConfigureAwait(false);
            // A response that fails verification throws here, so nothing is written to the store.
            if (!result.Applied)
                throw new InvalidDataException($"The device license response could not be applied: {result.Failure}.");
            session.ValidateOperation(operation);
            // The license is stored only after it has applied and the operation has validated.
            await store.WriteAsync(scope, OfflineName, offline, operation.Token).ConfigureAwait(false);
            // The first checkpoint is the license's issue time taken from the applied snapshot,
            // not the local clock. A later restore therefore fails while the clock reads earlier
            // than that issue time.
            DateTimeOffset signedAt = session.State.Snapshot.OfflineLicense?.IssuedAt
                ?? throw new InvalidDataException("Windows.Device.OfflineNotApplied");
            await CheckpointAsync(scope, signedAt, operation.Token).ConfigureAwait(false);
            // If validation throws after the writes, both entries just written are deleted before
            // rethrowing, so the stored license and checkpoint do not outlive an operation that
            // failed.
            try {
                session.ValidateOperation(operation);
            }
            catch {
                store.Delete(scope, OfflineName);
                store.Delete(scope, TrustedTimeName);
                throw;
            }
            return new DeviceLicenseAcquisition(device, license, result);
        }
        finally { CryptographicOperations.ZeroMemory(offline); }
    }

    private void DeleteAll(CredentialScope scope) {
        // The finally makes sure the checkpoint delete is attempted even when deleting the license
        // throws.
        try { store.Delete(scope, OfflineName); }
        finally { store.Delete(scope, TrustedTimeName); }
    }

    private Task CleanupLocalAsync(CredentialScope? scope) {
        // The gate wait inside uses CancellationToken.None, so the cleanup waits for any running
        // operation instead of being cancelled.
        return ExecuteAsync();
        async Task ExecuteAsync() {
            await _operationGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try { if (scope is not null) DeleteAll(scope); }
            finally { _operationGate.Release(); }
        }
    }

    private CredentialScope GetScope(string userId) {
        ProductContext product = session.State.Product;
        // The authority's trailing slash is trimmed, so an authority written with or without it
        // maps to the same scope; environment, authority, product, client and user must all match
        // for entries to be found.
        return new CredentialScope(product.Environment,
            session.Options.Authority.AbsoluteUri.TrimEnd('/'), product.ProductId, product.ClientId, userId);
    }

    private async Task<DateTimeOffset?> ReadTrustedTimeAsync(CredentialScope scope, CancellationToken cancellationToken) {
        byte[]? bytes = await store.ReadAsync(scope, TrustedTimeName, cancellationToken).ConfigureAwait(false);
        if (bytes is null) return null;
        try {
            // NumberStyles.None accepts only plain digits, so a sign, whitespace or any non-digit
            // yields null; a value too large for a long also fails TryParse.
            return long.TryParse(Encoding.UTF8.GetString(bytes), NumberStyles.None,
                CultureInfo.InvariantCulture, out long seconds) ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;
        }
        catch (ArgumentOutOfRangeException) { return null; }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private async Task CheckpointAsync(CredentialScope scope, DateTimeOffset value, CancellationToken cancellationToken) {
        // Only whole seconds are stored, because ToUnixTimeSeconds drops the fraction; 1000.9
        // seconds is written as "1000".
        byte[] bytes = Encoding.UTF8.GetBytes(value.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
        try { await store.WriteAsync(scope, TrustedTimeName, bytes, cancellationToken).ConfigureAwait(false); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// On a tie the previous value is returned.
    /// </summary>
    private static DateTimeOffset MaximumTime(DateTimeOffset previous, DateTimeOffset current) =>
        previous >= current ? previous : current;

    /// <summary>
    /// Only the gate is disposed; the session, device identity and store given to the constructor
    /// are not disposed here.
    /// </summary>
    public void Dispose() => _operationGate.Dispose();
}
