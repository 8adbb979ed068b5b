/*
 * Checks three security pieces separately. The JWS offline licence verifier is tested against
 * hand-built ES256 tokens. The identity token validator is tested against RSA-signed JWTs made
 * with JsonWebTokenHandler. The dependency-injection extensions are checked for how they assemble
 * the HTTP and Windows clients. Jws builds a compact serialization by hand, so each case can pick
 * its header, body and signing key separately. For the validator, the issuer and signing key are
 * given directly in ProviderInformation. Each case changes one input and checks the outcome it
 * leads to.
 */
using System.Security.Cryptography;
using System.Text;
using AccountPlatform.Client.Core;
using AccountPlatform.Client.Http;
using AccountPlatform.Client.Security;
using AccountPlatform.Client.Windows;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace AccountPlatform.Client.Tests;

public sealed class SecurityTests
{
    private const string Authority = "http://127.0.0.1:5999";
    private static readonly Guid ProductId = Guid.Parse("7d4f1f3e-1c2b-4a5d-9e8f-0a1b2c3d4e5f");

    /// <summary>
    /// Base64url without padding, as both JWS segments and JWK modulus and exponent values use.
    /// </summary>
    private static string Url(byte[] bytes) => Base64UrlEncoder.Encode(bytes);

    /// <summary>
    /// Signs the ASCII "header.body" with SHA-256 and appends the raw r and s form used by ES
    /// algorithms. The header's alg is never matched to the key, so a case can claim ES384 while
    /// signing with ES256.
    /// </summary>
    private static string Jws(string header, string body, ECDsa key)
    {
        var signed = Url(Encoding.UTF8.GetBytes(header)) + "." + Url(Encoding.UTF8.GetBytes(body));
        return signed + "." + Url(key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    [Fact]
    public async Task Offline_licence_verifier_refuses_what_it_cannot_trust()
    {
        using var trusted = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Only key id "k1" is trusted, mapped to the PEM of "trusted". "other" uses the same curve
        // but has no entry.
        var verifier = new JwsOfflineLicenseVerifier(Authority, "client", "Development",
            new Dictionary<string, string> { ["k1"] = trusted.ExportSubjectPublicKeyInfoPem() });
        var context = new OfflineLicenseVerificationContext(
            new ProductContext(ProductId.ToString("D"), "client", "Development"), new SessionIdentity("u", "s"), "i", "t");

        async Task<OfflineLicenseVerificationFailure> Verify(string token) =>
            (await verifier.VerifyAsync(Encoding.UTF8.GetBytes(token), context)).Failure;

        // Text that is not a compact JWS is reported as an invalid payload.
        Assert.Equal(OfflineLicenseVerificationFailure.InvalidPayload, await Verify("not-a-jws"));
        // A kid with no entry gives UnknownKey, even though the trusted key made the signature.
        Assert.Equal(OfflineLicenseVerificationFailure.UnknownKey, await Verify(Jws("{\"alg\":\"ES256\",\"kid\":\"k9\"}", "{}", trusted)));
        // The right kid with a signature from the wrong key gives InvalidSignature.
        Assert.Equal(OfflineLicenseVerificationFailure.InvalidSignature, await Verify(Jws("{\"alg\":\"ES256\",\"kid\":\"k1\"}", "{}", other)));
        // Claiming ES384 over the trusted key's ES256 signature also gives InvalidSignature, so
        // only ES256 gets through.
        Assert.Equal(OfflineLicenseVerificationFailure.InvalidSignature, await Verify(Jws("{\"alg\":\"ES384\",\"kid\":\"k1\"}", "{}", trusted)));
        // Signed by the trusted key, but not a licence.
        Assert.Equal(OfflineLicenseVerificationFailure.InvalidPayload, await Verify(Jws("{\"alg\":\"ES256\",\"kid\":\"k1\"}", "{}", trusted)));
    }

    [Fact]
    public async Task Identity_token_validator_checks_signature_issuer_audience_and_lifetime()
    {
        // The public modulus and exponent of "rsa" are published in the key set below; "stranger"
        // appears nowhere.
        using var rsa = RSA.Create(2048);
        using var stranger = RSA.Create(2048);
        var parameters = rsa.ExportParameters(false);
        // Issuer and keys are supplied in ProviderInformation, and the validator checks tokens
        // against these values.
        var options = new OidcClientOptions
        {
            Authority = Authority,
            ClientId = "client",
            ProviderInformation = new ProviderInformation
            {
                IssuerName = Authority,
                KeySet = new Duende.IdentityModel.Jwk.JsonWebKeySet
                {
                    Keys = [new Duende.IdentityModel.Jwk.JsonWebKey { Kty = "RSA", Kid = "id1", Alg = "RS256", N = Url(parameters.Modulus!), E = Url(parameters.Exponent!) }],
                },
            },
        };

        // Builds a token valid from ten minutes ago until five minutes from now. Each parameter
        // breaks one check: minutes -6 puts the expiry six minutes in the past. Every token
        // carries kid "id1", whichever key signs it.
        string Token(string issuer = Authority, string audience = "client", RSA? key = null, int minutes = 5) =>
            new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = issuer,
                Audience = audience,
                NotBefore = DateTime.UtcNow.AddMinutes(-10),
                IssuedAt = DateTime.UtcNow.AddMinutes(-10),
                Expires = DateTime.UtcNow.AddMinutes(minutes),
                Claims = new Dictionary<string, object> { ["sub"] = "user" },
                SigningCredentials = new SigningCredentials(new RsaSecurityKey(key ?? rsa) { KeyId = "id1" }, SecurityAlgorithms.RsaSha256),
            });

        var validator = new MicrosoftIdentityTokenValidator();
        var accepted = await validator.ValidateAsync(Token(), options);
        Assert.False(accepted.IsError);
        Assert.Equal("user", accepted.User.FindFirst("sub")?.Value);
        // The validator reports the token's algorithm, RS256 here, from
        // SecurityAlgorithms.RsaSha256.
        Assert.Equal("RS256", accepted.SignatureAlgorithm);

        Assert.True((await validator.ValidateAsync(Token(issuer: "http://127.0.0.1:1"), options)).IsError);
        Assert.True((await validator.ValidateAsync(Token(audience: "other"), options)).IsError);
        // The stranger's token still names kid "id1", so it is the signature check that rejects
        // it.
        Assert.True((await validator.ValidateAsync(Token(key: stranger), options)).IsError);
        Assert.True((await validator.ValidateAsync(Token(minutes: -6), options)).IsError);
    }

    /// <summary>
    /// A browser that fails at once. The container test only resolves services and never signs in.
    /// </summary>
    private sealed class NoBrowser : IBrowser
    {
        public Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default) =>
            Task.FromResult(new BrowserResult { ResultType = BrowserResultType.UnknownError });
    }

    [Fact]
    public async Task Http_and_windows_clients_resolve_from_the_container()
    {
        var options = new ProductOidcOptions
        {
            Authority = new Uri(Authority),
            RedirectUri = new Uri("http://127.0.0.1:7890/callback"),
            ClientId = "client",
            ProductId = ProductId,
            ProductCode = "demo",
            Environment = "Development",
            Browser = new NoBrowser(),
        };
        // The state is registered as a singleton so the test can check that the resolved session
        // shares this very instance. The empty key map means no licence could ever verify.
        var state = new ProductClientState(
            new ProductDefinition(new ProductContext(ProductId.ToString("D"), "client", "Development"), ["free"], ["pro"]),
            new JwsOfflineLicenseVerifier(Authority, "client", "Development", new Dictionary<string, string>()));
        // await using disposes the provider asynchronously, which also disposes the singletons it
        // created.
        await using var provider = new ServiceCollection()
            .AddSingleton(state)
            .AddAccountPlatformHttpClient(options)
            .AddAccountPlatformWindowsClient()
            .BuildServiceProvider();

        var session = provider.GetRequiredService<ProductOidcSession>();
        Assert.Same(state, session.State);
        // After AddAccountPlatformWindowsClient, the token store resolves to the Windows
        // implementation.
        Assert.IsType<WindowsProductTokenStore>(provider.GetRequiredService<IProductTokenStore>());
    }
}
