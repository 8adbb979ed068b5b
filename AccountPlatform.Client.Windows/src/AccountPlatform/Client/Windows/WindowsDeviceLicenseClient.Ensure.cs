namespace AccountPlatform.Client.Windows;

using AccountPlatform.Client.Http;

public sealed partial class WindowsDeviceIdentity
{
    /// <summary>Storage purpose of the device key record.</summary>
    private const string FileName = "device-identity";
}

public sealed partial class WindowsDeviceLicenseClient
{
    /// <summary>Storage purpose of the last verified offline licence.</summary>
    private const string OfflineName = "offline-license";

    /// <summary>Error code of a renewal for a device the server does not know.</summary>
    public const string DeviceNotRegisteredCode = "DEVICE_NOT_REGISTERED";

    /// <summary>Error code of a renewal for a device that was revoked.</summary>
    public const string DeviceRevokedCode = "DEVICE_REVOKED";

    /// <summary>
    /// Renews this device's licence, registering it when the server does not know it. A revoked
    /// device is replaced by a new identity only when <paramref name="replaceRevokedDevice"/> is
    /// true; otherwise the revocation error stands.
    /// </summary>
    public async Task<DeviceLicenseAcquisition> EnsureAuthorizedAsync(string displayName, bool replaceRevokedDevice,
        CancellationToken cancellationToken = default) {
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            // One operation spans renew, reset and register, so a sign-out in between voids all of them.
            using ProductSessionOperation operation = session.BeginOperation(cancellationToken);
            try {
                return await ExecuteAsync(ProductSessionOperations.RenewDeviceLicense, displayName, operation).ConfigureAwait(false);
            }
            catch (ProductApiException ex) when (ex.Code == DeviceNotRegisteredCode) {
            }
            catch (ProductApiException ex) when (ex.Code == DeviceRevokedCode && replaceRevokedDevice) {
                await deviceIdentity.ResetAsync(GetScope(operation.UserId.ToString("D")), operation.Token).ConfigureAwait(false);
            }
            return await ExecuteAsync(ProductSessionOperations.RegisterDevice, displayName, operation).ConfigureAwait(false);
        }
        finally { _operationGate.Release(); }
    }
}
