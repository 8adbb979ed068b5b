/*
 * Exercises the Windows credential layer against a temporary folder that belongs to one test
 * instance. It covers four things: how the protected store scopes files, limits sizes and deletes
 * them; the two token stores, run through one shared save, load and clear sequence; the
 * active-user marker that WindowsProductTokenStore reads; and how the device identity creates,
 * signs and resets. Each test builds its own WindowsProtectedStore over that folder, and Dispose
 * removes the folder afterwards, so files from one test never reach another. A second scope is
 * made by copying Scope with a different UserId.
 */
using System.Security.Cryptography;
using System.Text;
using AccountPlatform.Client.Http;
using AccountPlatform.Client.Windows;

namespace AccountPlatform.Client.Tests;

public sealed class CredentialTests : IDisposable
{
    /// <summary>
    /// A GUID in N format makes the folder name unique for each test class instance, so repeated or
    /// parallel runs never share files.
    /// </summary>
    private readonly string directory = Path.Combine(Path.GetTempPath(), "ap-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Tests derive other scopes from this one by replacing only UserId. That single change is
    /// enough for the store to treat the result as a separate scope.
    /// </summary>
    private static readonly CredentialScope Scope = new("Development", "http://127.0.0.1:1", "p1", "client", "u1");

    public void Dispose()
    {
        // The recursive delete removes every file the stores wrote. The existence check covers a
        // test that never wrote anything.
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
    }

    [Fact]
    public async Task Protected_store_round_trips_only_within_its_scope()
    {
        var store = new WindowsProtectedStore(directory);
        await store.WriteAsync(Scope, "secret", Encoding.UTF8.GetBytes("hello"));
        Assert.Equal("hello", Encoding.UTF8.GetString((await store.ReadAsync(Scope, "secret"))!));
        // Only UserId differs, yet reading the same name returns null. The stored file is
        // therefore keyed by the whole scope, not by the name alone.
        var other = Scope with { UserId = "u2" };
        Assert.Null(await store.ReadAsync(other, "secret"));

        // A file moved onto another scope's name fails to decrypt: the scope is the entropy.
        var file = Assert.Single(Directory.GetFiles(directory));
        // Writing under the other scope adds a second file. The folder now holds exactly two, and
        // the new one is picked out as the path that differs from the first.
        await store.WriteAsync(other, "secret", new byte[] { 1 });
        var otherFile = Directory.GetFiles(directory).Single(path => path != file);
        // The copy leaves the other scope's file name in place but fills it with bytes protected
        // for the first scope. The read must throw rather than return null or data.
        File.Copy(file, otherFile, overwrite: true);
        await Assert.ThrowsAnyAsync<CryptographicException>(() => store.ReadAsync(other, "secret"));

        // Delete is synchronous. A later read of the same scope and name returns null.
        store.Delete(Scope, "secret");
        Assert.Null(await store.ReadAsync(Scope, "secret"));
    }

    [Fact]
    public async Task Protected_store_enforces_its_size_limits()
    {
        var store = new WindowsProtectedStore(directory);
        // One byte over 1 MiB (1,048,577 bytes) is refused on write. The Assert.Single two lines
        // down shows that this refused write left no file behind.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => store.WriteAsync(Scope, "big", new byte[1024 * 1024 + 1]));
        await store.WriteAsync(Scope, "big", new byte[1]);
        // Overwriting the file with 2 MiB plus one byte (2,097,153 bytes) makes the read throw
        // InvalidDataException. The read side has its own, larger size limit.
        File.WriteAllBytes(Assert.Single(Directory.GetFiles(directory)), new byte[2 * 1024 * 1024 + 1]);
        await Assert.ThrowsAsync<InvalidDataException>(() => store.ReadAsync(Scope, "big"));
        // A whitespace-only UserId is refused with ArgumentException before anything is written.
        await Assert.ThrowsAsync<ArgumentException>(() => store.WriteAsync(Scope with { UserId = " " }, "x", new byte[1]));
    }

    [Fact]
    public async Task Token_stores_save_load_and_clear()
    {
        // Assert.Equal on a loaded copy passes only if OidcTokenSet compares by value, because the
        // Windows store returns a newly read object.
        var tokens = new OidcTokenSet("a", "r", "i", DateTimeOffset.UnixEpoch, Guid.NewGuid(), Guid.NewGuid());
        var protectedStore = new WindowsProtectedStore(directory);
        // Both implementations run the same sequence: loading when empty gives null, saving then
        // loading gives equal tokens, and clearing then loading gives null again.
        foreach (IProductTokenStore store in new IProductTokenStore[]
                 {
                     new VolatileProductTokenStore(),
                     new WindowsProductTokenStore(protectedStore, "Development", "http://127.0.0.1:1", "p1", "client"),
                 })
        {
            Assert.Null(await store.LoadAsync());
            await store.SaveAsync(tokens);
            Assert.Equal(tokens, await store.LoadAsync());
            await store.ClearAsync();
            Assert.Null(await store.LoadAsync());
        }
    }

    [Fact]
    public async Task Active_user_marker_rules()
    {
        var protectedStore = new WindowsProtectedStore(directory);
        var store = new WindowsProductTokenStore(protectedStore, "Development", "http://127.0.0.1:1", "p1", "client");
        // The marker is stored under a scope whose UserId slot holds the fixed text "products",
        // apart from any per-user scope, under the name "oidc-active-user".
        var marker = new CredentialScope("Development", "http://127.0.0.1:1", "p1", "client", "products");
        var userId = Guid.NewGuid();

        // A marker whose user has no token file reads as signed out.
        await protectedStore.WriteAsync(marker, "oidc-active-user", Encoding.UTF8.GetBytes(userId.ToString("D")));
        // The marker names a random user with no stored tokens, so LoadAsync returns null instead
        // of throwing.
        Assert.Null(await store.LoadAsync());

        // A corrupt marker is refused, yet clearing still removes it.
        await protectedStore.WriteAsync(marker, "oidc-active-user", Encoding.UTF8.GetBytes("not a user"));
        // Marker text that is not a GUID makes LoadAsync throw InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => store.LoadAsync());
        // ClearAsync still succeeds with the unreadable marker and deletes it, so a corrupt marker
        // never blocks clearing.
        await store.ClearAsync();
        Assert.Null(await protectedStore.ReadAsync(marker, "oidc-active-user"));
    }

    [Fact]
    public async Task Device_identity_creates_signs_and_resets()
    {
        var protectedStore = new WindowsProtectedStore(directory);
        using var identity = new WindowsDeviceIdentity(protectedStore);
        // Signing before any identity exists throws InvalidOperationException. Signing does not
        // create a key by itself.
        await Assert.ThrowsAsync<InvalidOperationException>(() => identity.SignChallengeAsync(Scope, new byte[] { 1 }));

        var created = await identity.GetOrCreateAsync(Scope);
        // A second call returns an equal identity, which shows the first call stored it.
        Assert.Equal(created, await identity.GetOrCreateAsync(Scope));
        var challenge = RandomNumberGenerator.GetBytes(32);
        var signature = Convert.FromBase64String(await identity.SignChallengeAsync(Scope, challenge));
        using var publicKey = ECDsa.Create();
        publicKey.ImportFromPem(created.PublicKeyPem);
        // The signature is raw r and s concatenated in the IEEE P1363 layout, not DER. Verifying
        // over SHA-256 in that format confirms the layout.
        Assert.True(publicKey.VerifyData(challenge, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        // The thumbprint is lower-case hex of the SHA-256 hash of the public key's
        // SubjectPublicKeyInfo encoding.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(publicKey.ExportSubjectPublicKeyInfo())).ToLowerInvariant(), created.PublicKeyThumbprint);

        await identity.ResetAsync(Scope);
        var replaced = await identity.GetOrCreateAsync(Scope);
        // Reset discards the stored identity, so the next GetOrCreateAsync makes a new
        // installation id.
        Assert.NotEqual(created.InstallationId, replaced.InstallationId);

        // A stored record whose key field is not valid base64 makes GetOrCreateAsync throw
        // InvalidDataException instead of replacing the record.
        await protectedStore.WriteAsync(Scope, "device-identity", Encoding.UTF8.GetBytes("{\"InstallationId\":\"x\",\"PrivateKey\":\"!!\"}"));
        await Assert.ThrowsAsync<InvalidDataException>(() => identity.GetOrCreateAsync(Scope));
    }
}
