namespace AccountPlatform.Client.Http;

/// <summary>
/// The purposes a device challenge names; the server signs a licence for the purpose it was asked.
/// </summary>
public static class ProductSessionOperations
{
    public const string RegisterDevice = "register_device";

    public const string RenewDeviceLicense = "renew_device_license";
}
