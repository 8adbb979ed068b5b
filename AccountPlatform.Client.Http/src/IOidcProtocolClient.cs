/*
 * Wraps Duende's OidcClient behind IOidcProtocolClient so the session sees only two plain records,
 * one for sign-in and one for token refresh. The constructor turns ProductOidcOptions into a
 * single OidcClient that the object keeps for its lifetime. Both methods forward to that client
 * and copy each result field into the matching record. Protocol failures come back as IsError,
 * Error and ErrorDescription rather than as Duende result types.
 */
using System.Security.Claims;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Duende.IdentityModel.OidcClient.Results;

namespace AccountPlatform.Client.Http;

/// <summary>
/// Login outcome for the session. Its token strings are never null, because LoginAsync turns a
/// missing token into an empty string.
/// </summary>
internal sealed record ProtocolLoginResult(
    bool IsError,
    string? Error,
    string? ErrorDescription,
    ClaimsPrincipal User,
    string AccessToken,
    string RefreshToken,
    string IdentityToken,
    DateTimeOffset AccessTokenExpiration);

internal sealed record ProtocolRefreshResult(
    bool IsError,
    string? Error,
    string? ErrorDescription,
    string AccessToken,
    string RefreshToken,
    string IdentityToken,
    DateTimeOffset AccessTokenExpiration);

/// <summary>
/// The OpenID Connect protocol steps the session needs, so the session never touches Duende's types.
/// </summary>
internal interface IOidcProtocolClient
{
    Task<ProtocolLoginResult> LoginAsync(CancellationToken cancellationToken);

    Task<ProtocolRefreshResult> RefreshAsync(string refreshToken, CancellationToken cancellationToken);
}

internal sealed class DuendeOidcProtocolClient : IOidcProtocolClient
{
    private readonly OidcClient client;

    public DuendeOidcProtocolClient(ProductOidcOptions options, HttpMessageHandler backchannelHandler)
    {
        // No userinfo call is made and claims are not filtered, so User carries the identity
        // token's claims as received. Pushed authorization is off, and identity tokens must be
        // signed.
        var configured = new OidcClientOptions
        {
            Authority = options.Authority.AbsoluteUri.TrimEnd('/'),
            ClientId = options.ClientId,
            RedirectUri = options.RedirectUri.AbsoluteUri,
            Scope = options.Scope,
            Browser = options.Browser,
            BrowserTimeout = options.BrowserTimeout,
            LoadProfile = false,
            FilterClaims = false,
            DisablePushedAuthorization = true,
            BackchannelHandler = backchannelHandler,
            IdentityTokenValidator = new MicrosoftIdentityTokenValidator(),
            Policy =
            {
                RequireIdentityTokenSignature = true
            }
        };

        // Matches the loopback exception in Validate; without this, discovery against the HTTP
        // development authority would be refused.
        if (options.Authority.Scheme == Uri.UriSchemeHttp && options.Authority.IsLoopback)
        {
            configured.Policy.Discovery.RequireHttps = false;
        }

        client = new OidcClient(configured);
    }

    public async Task<ProtocolLoginResult> LoginAsync(CancellationToken cancellationToken)
    {
        // A default LoginRequest is used, so the browser and its timeout come only from the
        // options given to the constructor.
        var result = await client.LoginAsync(new LoginRequest(), cancellationToken).ConfigureAwait(false);
        return new ProtocolLoginResult(
            result.IsError,
            result.Error,
            result.ErrorDescription,
            result.User,
            result.AccessToken ?? "",
            result.RefreshToken ?? "",
            result.IdentityToken ?? "",
            result.AccessTokenExpiration);
    }

    public async Task<ProtocolRefreshResult> RefreshAsync(string refreshToken, CancellationToken cancellationToken)
    {
        RefreshTokenResult result = await client.RefreshTokenAsync(refreshToken, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Only AccessToken falls back to an empty string. RefreshToken and IdentityToken are
        // passed through as returned.
        return new ProtocolRefreshResult(
            result.IsError,
            result.Error,
            result.ErrorDescription,
            result.AccessToken ?? "",
            result.RefreshToken,
            result.IdentityToken,
            result.AccessTokenExpiration);
    }
}
