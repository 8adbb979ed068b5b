namespace AccountPlatform.Client.Http;

/// <summary>
/// Persists one product's OpenID Connect token set; null from LoadAsync means signed out.
/// </summary>
public interface IProductTokenStore
{
    Task<OidcTokenSet?> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(OidcTokenSet tokens, CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);
}
