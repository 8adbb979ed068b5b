/*
 * Keeps one OIDC token set per user in a WindowsProtectedStore, plus an active-user record holding
 * the current user's GUID, all scoped to this environment, issuer, product and client. Load
 * follows the active-user record to that user's tokens, Save stores the tokens and then repoints
 * the active user, and Clear deletes the active user's records before the pointer. Every byte
 * buffer is zeroed after use.
 */
using AccountPlatform.Client.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace AccountPlatform.Client.Windows;
public sealed class WindowsProductTokenStore(
    WindowsProtectedStore store, string environment, string issuer,
    string productId, string clientId) : IProductTokenStore {
    private const string UserPurpose = "oidc-active-user";
    private const string TokenPurpose = "oidc-token-set";
    private readonly WindowsProtectedStore store = store
        ?? throw new ArgumentNullException(nameof(store));
    private readonly string environment = Required(environment, nameof(environment));
    private readonly string issuer = Required(issuer, nameof(issuer));
    private readonly string productId = Required(productId, nameof(productId));
    private readonly string clientId = Required(clientId, nameof(clientId));

    /// <summary>
    /// Missing records give null, but an active-user record that is not a non-empty GUID, or token
    /// JSON of literal null, throws InvalidDataException, so damage is not mistaken for being
    /// signed out.
    /// </summary>
    public async Task<OidcTokenSet?> LoadAsync(
        CancellationToken cancellationToken = default) {
        var userBytes = await store.ReadAsync(UserScope(), UserPurpose,
            cancellationToken).ConfigureAwait(false);
        if (userBytes is null) return null;
        try {
            if (!Guid.TryParse(Encoding.UTF8.GetString(userBytes), out var userId)
                || userId == Guid.Empty)
                throw new InvalidDataException("active user identity is corrupt");
            var tokenBytes = await store.ReadAsync(TokenScope(userId),
                TokenPurpose, cancellationToken).ConfigureAwait(false);
            if (tokenBytes is null) return null;
            try {
                return JsonSerializer.Deserialize<OidcTokenSet>(tokenBytes)
                       ?? throw new InvalidDataException("token set is corrupt");
            } finally {
                CryptographicOperations.ZeroMemory(tokenBytes);
            }
        } finally {
            CryptographicOperations.ZeroMemory(userBytes);
        }
    }
    /// <summary>
    /// Tokens are written first, so the pointer moves to a user only after that user's tokens are
    /// stored; a failed token write leaves the previous active user in place.
    /// </summary>
    public async Task SaveAsync(OidcTokenSet tokens,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(tokens);
        var tokenBytes = JsonSerializer.SerializeToUtf8Bytes(tokens);
        try {
            await store.WriteAsync(TokenScope(tokens.UserId), TokenPurpose,
                tokenBytes, cancellationToken).ConfigureAwait(false);
        } finally {
            CryptographicOperations.ZeroMemory(tokenBytes);
        }
        var userBytes = Encoding.UTF8.GetBytes(tokens.UserId.ToString("D"));
        try {
            await store.WriteAsync(UserScope(), UserPurpose,
                userBytes, cancellationToken).ConfigureAwait(false);
        } finally {
            CryptographicOperations.ZeroMemory(userBytes);
        }
    }
    public async Task ClearAsync(CancellationToken cancellationToken = default) {
        var userBytes = await store.ReadAsync(UserScope(), UserPurpose,
            cancellationToken).ConfigureAwait(false);
        try {
            // An unparseable pointer skips the per-user deletes, yet the pointer itself is still
            // deleted below.
            if (userBytes is not null
                && Guid.TryParse(Encoding.UTF8.GetString(userBytes), out var userId)) {
                store.Delete(TokenScope(userId), TokenPurpose);
                store.Delete(TokenScope(userId),
                    EngineDefaults.ProductSessionStorageKey);
                store.Delete(TokenScope(userId),
                    EngineDefaults.OidcStateStorageKey);
            }
            store.Delete(UserScope(), UserPurpose);
        } finally {
            if (userBytes is not null)
                CryptographicOperations.ZeroMemory(userBytes);
        }
    }
    /// <summary>
    /// The fixed "products" segment takes the place of a user GUID and can never parse as one, so
    /// it cannot collide with a TokenScope.
    /// </summary>
    private CredentialScope UserScope() =>
        new(environment, issuer, productId, clientId, "products");
    private CredentialScope TokenScope(Guid userId) =>
        new(environment, issuer, productId, clientId,
            userId.ToString("D"));
    /// <summary>
    /// Null, empty and whitespace-only values all throw ArgumentException naming the parameter.
    /// </summary>
    private static string Required(string value, string name) =>
        string.IsNullOrWhiteSpace(value)
            ? throw new ArgumentException("value is required", name) : value;
}
