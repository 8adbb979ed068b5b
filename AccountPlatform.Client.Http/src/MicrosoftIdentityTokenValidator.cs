using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Results;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace AccountPlatform.Client.Http;

/// <summary>
/// Validates the identity token against the discovered key set: a signature is required, the
/// issuer must be the authority, the audience the client id, and the token must be within its
/// lifetime.
/// </summary>
internal sealed class MicrosoftIdentityTokenValidator : IIdentityTokenValidator
{
    public async Task<IdentityTokenValidationResult> ValidateAsync(
        string identityToken, OidcClientOptions options, CancellationToken cancellationToken = default)
    {
        var keys = options.ProviderInformation?.KeySet?.Keys;
        if (keys is null || keys.Count == 0)
        {
            return new IdentityTokenValidationResult { Error = "invalid_key_set" };
        }

        var parameters = new TokenValidationParameters
        {
            ValidIssuer = options.ProviderInformation!.IssuerName ?? options.Authority,
            ValidAudience = options.ClientId,
            // The key set is converted member by member; only public parameters are read.
            IssuerSigningKeys = keys.Select(key => new JsonWebKey
            {
                Kty = key.Kty, Kid = key.Kid, Alg = key.Alg, Use = key.Use,
                Crv = key.Crv, X = key.X, Y = key.Y, N = key.N, E = key.E,
            }).ToArray(),
            RequireSignedTokens = true,
            RequireExpirationTime = true,
            ValidateIssuerSigningKey = true,
            NameClaimType = "name",
            RoleClaimType = "role",
        };

        var result = await new JsonWebTokenHandler { MapInboundClaims = false }
            .ValidateTokenAsync(identityToken, parameters).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (!result.IsValid)
        {
            return new IdentityTokenValidationResult
            {
                Error = "invalid_identity_token",
                ErrorDescription = result.Exception?.Message,
            };
        }

        return new IdentityTokenValidationResult
        {
            User = new System.Security.Claims.ClaimsPrincipal(result.ClaimsIdentity),
            SignatureAlgorithm = ((JsonWebToken)result.SecurityToken).Alg,
        };
    }
}
