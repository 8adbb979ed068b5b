/*
 * Immutable token set with access-token expiry, user and session identifiers.
 */
namespace AccountPlatform.Client.Http;

public sealed record OidcTokenSet(
    string AccessToken,
    string RefreshToken,
    string IdentityToken,
    DateTimeOffset AccessTokenExpiresUtc,
    Guid UserId,
    Guid SessionId);
