/*
 * Keeps one ECDSA P-256 device key per credential scope in the protected store, serialized as JSON
 * holding an installation GUID and a base64 PKCS#8 private key. GetOrCreateAsync returns the
 * stored identity or generates and writes a new one, SignChallengeAsync reloads the key to sign a
 * challenge, and ResetAsync deletes the record. All three take the same single-entry semaphore, so
 * reads, creation and deletion never overlap within one instance. Decrypted record bytes and raw
 * key bytes are zeroed after use, and malformed stored data surfaces as InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AccountPlatform.Client.Core;
using AccountPlatform.Client.Http;

namespace AccountPlatform.Client.Windows;

/// <summary>
/// The thumbprint is the lowercase hex SHA-256 of the DER SubjectPublicKeyInfo, always 64
/// characters.
/// </summary>
public sealed record DeviceIdentityInfo(string InstallationId, string PublicKeyPem, string PublicKeyThumbprint);

public sealed partial class WindowsDeviceIdentity : IDisposable
{
    private WindowsProtectedStore _store;
    private readonly SemaphoreSlim _gate;

    public WindowsDeviceIdentity(WindowsProtectedStore store)
    {
        _store = store;
        // Initial and maximum count of 1 make this an async mutex, so two concurrent
        // GetOrCreateAsync calls cannot both create a key for one scope.
        _gate = new SemaphoreSlim(initialCount: 1, maxCount: 1);
    }

    public async Task<DeviceIdentityInfo> GetOrCreateAsync(
        CredentialScope scope,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var record = await _store
                .ReadAsync(scope, FileName, cancellationToken)
                .ConfigureAwait(false);
            // Null means no record for this scope, while a record that fails to parse or validate
            // throws instead of being replaced by a new key.
            if (record is not null)
            {
                try
                {
                    var deviceRecord = JsonSerializer.Deserialize<DeviceKeyRecord>(record)
                        ?? throw new InvalidDataException("The stored device identity is invalid.");
                    using var existingKey = LoadKey(deviceRecord);
                    // The returned id is the GUID re-formatted by ValidateInstallationId, not the
                    // raw stored string.
                    return CreateInfo(ValidateInstallationId(deviceRecord.InstallationId), existingKey);
                }
                finally
                {
                    // The decrypted JSON holds the private key, so it is wiped even when parsing
                    // or loading throws.
                    CryptographicOperations.ZeroMemory(record);
                }
            }

            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // Format "D" gives the 36-character hyphenated form that ValidateInstallationId
            // requires on later reads.
            var deviceId = Guid.NewGuid().ToString("D");
            var newRecord = new DeviceKeyRecord(
                deviceId,
                Convert.ToBase64String(key.ExportPkcs8PrivateKey()));

            var bytes = JsonSerializer.SerializeToUtf8Bytes(newRecord);
            try
            {
                await _store.WriteAsync(
                        scope,
                        FileName,
                        bytes,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }

            // The new key is used directly, so the written record is not read back.
            return CreateInfo(deviceId, key);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ResetAsync(CredentialScope scope, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Deleting under the gate keeps a reset from interleaving with a creation in progress.
            _store.Delete(scope, FileName);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<string> SignChallengeAsync(
        CredentialScope scope,
        ReadOnlyMemory<byte> challenge,
        CancellationToken cancellationToken = default)
    {
        // Empty challenges and ones over 16,384 bytes are rejected before the gate is taken or the
        // store is touched.
        if (challenge.Length is 0 or > 16_384)
        {
            throw new ArgumentOutOfRangeException(nameof(challenge));
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Unlike GetOrCreateAsync, a missing record here is an error and no key is created.
            var record = await _store
                .ReadAsync(scope, FileName, cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException("No device identity exists for this authorized user.");
            try
            {
                var deviceRecord = JsonSerializer.Deserialize<DeviceKeyRecord>(record)
                    ?? throw new InvalidDataException("The stored device identity is invalid.");
                ValidateInstallationId(deviceRecord.InstallationId);
                using var key = LoadKey(deviceRecord);
                // IEEE P1363 format yields a fixed 64-byte r||s signature for P-256, which
                // base64-encodes to 88 characters.
                var signature = key.SignData(
                    challenge.Span,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                return Convert.ToBase64String(signature);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(record);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private static DeviceIdentityInfo CreateInfo(string installationId, ECDsa key)
    {
        var spki = key.ExportSubjectPublicKeyInfo();
        return new DeviceIdentityInfo(
            installationId,
            key.ExportSubjectPublicKeyInfoPem(),
            Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant());
    }

    private static ECDsa LoadKey(DeviceKeyRecord record)
    {
        byte[] key;
        try
        {
            key = Convert.FromBase64String(record.PrivateKey);
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException("The stored device identity is invalid.", ex);
        }

        try
        {
            var ecdsa = ECDsa.Create();
            try
            {
                ecdsa.ImportPkcs8PrivateKey(key, out var read);
                // Trailing bytes after the PKCS#8 data, a key size other than 256 bits, or a curve
                // OID other than P-256 are all rejected.
                if (read != key.Length || ecdsa.KeySize != 256
                    || ecdsa.ExportParameters(false).Curve.Oid.Value
                    != ECCurve.NamedCurves.nistP256.Oid.Value)
                {
                    throw new InvalidDataException("The stored device identity must use ECDSA P-256.");
                }

                return ecdsa;
            }
            catch
            {
                // Disposing on any failure, including the validation throw, means callers only
                // receive a live key, which they then own.
                ecdsa.Dispose();
                throw;
            }
        }
        catch (CryptographicException ex)
        {
            // The InvalidDataException from the curve check is not a CryptographicException, so it
            // passes through unwrapped; only import errors are wrapped here.
            throw new InvalidDataException("The stored device identity is invalid.", ex);
        }
        finally
        {
            // Raw key bytes are wiped whether the import succeeded or failed.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static string ValidateInstallationId(string value)
    {
        // Anything other than the exact hyphenated form, and the all-zero GUID, is rejected.
        if (!Guid.TryParseExact(value, "D", out var parsed) || parsed == Guid.Empty)
        {
            throw new InvalidDataException("The stored device identity is invalid.");
        }

        return parsed.ToString("D");
    }

    public void Dispose()
    {
        _gate.Dispose();
    }

    /// <summary>
    /// Shape of the stored JSON; PrivateKey is base64 of the PKCS#8 encoding.
    /// </summary>
    private sealed record DeviceKeyRecord(string InstallationId, string PrivateKey);
}

public sealed record DeviceLicenseAcquisition(
    DeviceIdentityInfo Device,
    DeviceLicenseView License,
    LicenseApplyResult ApplyResult);
