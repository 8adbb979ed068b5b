/*
 * Holds the settings for a product's OIDC client: authority, loopback redirect URI, client and
 * product identifiers, the browser to drive, and timing margins. Validate checks these values in
 * order and throws on the first bad one. Scope derives the requested scopes from ProductCode.
 */
using System.Security.Cryptography;

namespace AccountPlatform.Client.Http;

public sealed class ProductOidcOptions
{
    public required Uri Authority { get; init; }
    public required Uri RedirectUri { get; init; }
    public required string ClientId { get; init; }
    public required Guid ProductId { get; init; }
    public required string ProductCode { get; init; }
    public required string Environment { get; init; }
    public required Duende.IdentityModel.OidcClient.Browser.IBrowser Browser { get; init; }
    public TimeSpan BrowserTimeout { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan RefreshBeforeExpiry { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The product scope is appended to the fixed OIDC scopes; for example, ProductCode "abc" gives
    /// "openid profile offline_access product:abc".
    /// </summary>
    internal string Scope => "openid profile offline_access product:" + ProductCode;

    internal void Validate()
    {
        // Accepts any absolute https authority, or plain http only when the host is loopback.
        if (!Authority.IsAbsoluteUri || (Authority.Scheme != Uri.UriSchemeHttps && (Authority.Scheme != Uri.UriSchemeHttp || !Authority.IsLoopback)))
        {
            throw new ArgumentException("Authority must use HTTPS, except for a loopback development authority.", nameof(Authority));
        }

        if (!RedirectUri.IsAbsoluteUri || RedirectUri.Scheme != Uri.UriSchemeHttp || !RedirectUri.IsLoopback
            || !string.Equals(RedirectUri.Host, System.Net.IPAddress.Loopback.ToString(), StringComparison.Ordinal)
            || RedirectUri.Port <= 0 || !string.IsNullOrEmpty(RedirectUri.Fragment) || !string.IsNullOrEmpty(RedirectUri.Query))
        {
            throw new ArgumentException("RedirectUri must be a fixed http://127.0.0.1:<port>/path URI.", nameof(RedirectUri));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(ClientId);
        ArgumentException.ThrowIfNullOrWhiteSpace(ProductCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(Environment);
        if (ProductId == Guid.Empty)
        {
            throw new ArgumentException("ProductId is required.", nameof(ProductId));
        }

        // A zero timeout is rejected, but a zero refresh margin below is allowed, meaning refresh
        // happens exactly at expiry.
        if (BrowserTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(BrowserTimeout));
        }

        if (RefreshBeforeExpiry < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(RefreshBeforeExpiry));
        }
    }
}
