/*
 * Persists small byte payloads as DPAPI-encrypted files for the current Windows user, one per
 * scope and purpose. Locate hashes the scope and purpose into a SHA-256 digest used both as the
 * hex file name and as DPAPI entropy, so a file decrypts only under the scope and purpose that
 * wrote it. Writes go through a uniquely named temporary file moved over the target, and
 * intermediate buffers are zeroed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace AccountPlatform.Client.Windows;
/// <summary>Identifies one credential target. No arbitrary key can become part of a path.</summary>
public sealed record CredentialScope(
    string Environment, string Issuer, string ProductId, string ClientId, string UserId);
public sealed class WindowsProtectedStore {
    private readonly string directory;
    /// <summary>Initializes the store under the user's local-only application data area.</summary>
    public WindowsProtectedStore(string? directory = null) {
        // Resolved to an absolute path once, so later working-directory changes do not move the
        // store.
        this.directory = Path.GetFullPath(directory ?? Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "AccountPlatform", "protected-credentials"));
    }
    public async Task WriteAsync(CredentialScope scope, string purpose,
        ReadOnlyMemory<byte> plaintext, CancellationToken cancellationToken = default) {
        var (path, entropy) = Locate(scope, purpose);
        if (plaintext.Length > 1024 * 1024) throw new ArgumentOutOfRangeException(nameof(plaintext));
        // Protect takes an array; encrypting a private copy lets it be zeroed without touching the
        // caller's memory.
        var plaintextCopy = plaintext.ToArray();
        byte[] protectedBytes;
        try {
            protectedBytes = ProtectedData.Protect(plaintextCopy, entropy,
                DataProtectionScope.CurrentUser);
        } finally {
            CryptographicOperations.ZeroMemory(plaintextCopy);
        }
        Directory.CreateDirectory(directory);
        var temporary = path + ".tmp." + Guid.NewGuid().ToString("N");
        try {
            await File.WriteAllBytesAsync(temporary, protectedBytes, cancellationToken)
                .ConfigureAwait(false);
            // Cancellation after writing stops before the move, so an existing file is kept; the
            // finally block removes the temporary file, which a successful move has already
            // consumed.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, path, overwrite: true);
        } finally {
            CryptographicOperations.ZeroMemory(protectedBytes);
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public async Task<byte[]?> ReadAsync(CredentialScope scope, string purpose,
        CancellationToken cancellationToken = default) {
        var (path, entropy) = Locate(scope, purpose);
        if (!File.Exists(path)) return null;
        // Twice the 1 MiB write cap, leaving room for the DPAPI envelope around the plaintext.
        if (new FileInfo(path).Length > 2 * 1024 * 1024)
            throw new InvalidDataException("protected credential file is oversized");
        var protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken)
            .ConfigureAwait(false);
        try {
            return ProtectedData.Unprotect(protectedBytes, entropy,
                DataProtectionScope.CurrentUser);
        } finally {
            CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    public void Delete(CredentialScope scope, string purpose) =>
        File.Delete(Locate(scope, purpose).path);
    private (string path, byte[] entropy) Locate(
        CredentialScope scope, string purpose) {
        ArgumentNullException.ThrowIfNull(scope);
        foreach (var value in new[] {
            scope.Environment, scope.Issuer, scope.ProductId,
            scope.ClientId, scope.UserId, purpose }) ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // A JSON array keeps field boundaries, so ("ab","c") and ("a","bc") hash differently; the
        // digest's 64 hex digits are the only caller-derived part of the file name.
        var material = JsonSerializer.Serialize(new[] {
            "account-platform-protected-credential-v1", scope.Environment, scope.Issuer,
            scope.ProductId, scope.ClientId, scope.UserId, purpose });
        var entropy = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        return (Path.Combine(directory, Convert.ToHexString(entropy) + ".bin"), entropy);
    }
}
