// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which runs only on
// Windows. Compiled into AccountPlatform.Client.Windows in place of the package when not building
// on Windows. It is real authenticated encryption (AES-GCM) under a random key kept in a file of
// the current user's own (mode 0600); the entropy is bound as associated data, so other entropy
// cannot decrypt. It is not DPAPI: the key file is protected only by file permissions.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser,
}

internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly Lazy<byte[]> UserKey = new(LoadOrCreateKey);

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var output = new byte[NonceSize + TagSize + userData.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(UserKey.Value, TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The protected data is malformed.");
        }

        var plaintext = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(UserKey.Value, TagSize);
        // A wrong key, other entropy or a changed byte fails the tag check with CryptographicException.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plaintext, optionalEntropy);
        return plaintext;
    }

    private static byte[] LoadOrCreateKey()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AccountPlatform");
        var path = Path.Combine(directory, "protected-data.key");
        Directory.CreateDirectory(directory);
        try
        {
            // CreateNew makes the first writer win; a concurrent second one reads the winner's key.
            using var file = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
            var key = RandomNumberGenerator.GetBytes(32);
            file.Write(key);
            return key;
        }
        catch (IOException) when (File.Exists(path))
        {
            var key = File.ReadAllBytes(path);
            return key.Length == 32 ? key : throw new CryptographicException("The protected data key file is corrupt.");
        }
    }
}
