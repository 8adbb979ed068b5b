// Stand-in for the account platform's servers, which cannot be had here: an ASP.NET Core minimal API
// on loopback HTTP serving exactly what the client code calls. Sign-in is plain: the authorize step
// approves the one test user named on the command line. Billing answers unpaid: orders and payment
// attempts stay unpaid, and only the Development-only payment notification marks an order paid; that
// route answers only when the in-process tests build the stand-in with testPayments, which Main never
// passes. The licence service always refuses: a device proof is checked for real, the device is
// recorded, and no licence is issued; only the public half of its key is kept. State lives in memory;
// every reply is computed from it.
//
//   dotnet run --project stubs/AccountPlatformServer -- --urls http://127.0.0.1:5080 --user alice [--product product.json]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AccountPlatform.Client.Core;
using AccountPlatform.Client.Http;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace AccountPlatform.StandInServer;

public static class Program
{
    public static void Main(string[] args) => StandIn.Build(args).Run();
}

public sealed record PlanSettings(Guid PlanId, string Code, string DisplayName, int DurationDays, long PriceMinor, string Currency);

public sealed record ProductSettings(
    Guid ProductId, string ProductCode, string DisplayName, string ClientId, string Environment,
    FeatureView[] Features, int TrialDays, int TrialUses, int DeviceLimit, int MaximumOfflineHours, PlanSettings[] Plans);

/// <summary>
/// Builds the stand-in from its command line: --user NAME, optional --product FILE, and ASP.NET Core's own --urls.
/// Only a test's own call passes testPayments, the one way the payment notification route marks an order paid.
/// </summary>
public static class StandIn
{
    internal static readonly JsonSerializerOptions Json = CreateJson();

    public static WebApplication Build(string[] args, bool testPayments = false)
    {
        var builder = WebApplication.CreateBuilder(args);
        var user = builder.Configuration["user"] ?? throw new ArgumentException("--user NAME names the test user that sign-in approves.");
        var file = builder.Configuration["product"] ?? Path.Combine(AppContext.BaseDirectory, "product.json");
        var product = JsonSerializer.Deserialize<ProductSettings>(File.ReadAllText(file), Json)!;
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Request bodies are read with the client's snake_case names.
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        new Platform(product, user, testPayments).Map(app);
        return app;
    }

    private static JsonSerializerOptions CreateJson()
    {
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        json.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower));
        return json;
    }
}

internal sealed class Platform(ProductSettings product, string userName, bool testPayments)
{
    private const string TermsVersion = "2026-01";
    private static readonly TimeSpan AccessLifetime = TimeSpan.FromMinutes(10);

    private readonly object gate = new();
    private readonly Guid userId = Guid.NewGuid();
    private readonly RSA identityKey = RSA.Create(2048);
    private readonly string licensePublicKeyPem = CreateLicensePublicKey();
    private readonly Dictionary<string, AuthorizationCode> codes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Guid> accessTokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Guid> refreshTokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, object> replies = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<string>> trialUses = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, Order> orders = [];
    private readonly Dictionary<Guid, Device> devices = [];
    private readonly Dictionary<Guid, Challenge> challenges = [];

    private CommercialEntitlementStatus status = CommercialEntitlementStatus.Free;
    private DateTimeOffset? activeFrom;
    private DateTimeOffset? activeUntil;
    private bool perpetual;
    private long version = 1;
    private bool trialClaimed;

    private sealed record AuthorizationCode(string RedirectUri, string Challenge, string? Nonce, DateTimeOffset Expires);

    private sealed class Order
    {
        public required PlanSettings Plan;
        public Guid Id = Guid.NewGuid();
        public DateTimeOffset Created = DateTimeOffset.UtcNow;
        public DateTimeOffset? Paid;
        public string RefundStatus = "none";
        public List<ProductPaymentAttemptView> Attempts = [];
    }

    private sealed class Device
    {
        public required string PublicKeyPem;
        public required string DisplayName;
        public DateTimeOffset LastSeen = DateTimeOffset.UtcNow;
        public bool Revoked;
    }

    private sealed record Challenge(Guid InstallationId, string Purpose, string? PublicKeyPem, string? DisplayName, byte[] Payload, DateTimeOffset Expires);

    public void Map(WebApplication app)
    {
        app.MapGet("/.well-known/openid-configuration", (HttpContext http) => Results.Json(new Dictionary<string, object>
        {
            ["issuer"] = Issuer(http),
            ["authorization_endpoint"] = Issuer(http) + "/connect/authorize",
            ["token_endpoint"] = Issuer(http) + "/connect/token",
            ["jwks_uri"] = Issuer(http) + "/.well-known/jwks",
            ["response_types_supported"] = new[] { "code" },
            ["subject_types_supported"] = new[] { "public" },
            ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
            ["code_challenge_methods_supported"] = new[] { "S256" },
            ["grant_types_supported"] = new[] { "authorization_code", "refresh_token" },
            ["scopes_supported"] = new[] { "openid", "profile", "offline_access", "product:" + product.ProductCode },
        }));
        app.MapGet("/.well-known/jwks", () =>
        {
            var key = identityKey.ExportParameters(false);
            return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", kid = "id-1", alg = "RS256", n = Base64UrlEncoder.Encode(key.Modulus), e = Base64UrlEncoder.Encode(key.Exponent) } } });
        });
        app.MapGet("/connect/authorize", (HttpContext http) => Authorize(http));
        app.MapPost("/connect/token", (HttpRequest request) => TokenAsync(request));
        app.MapPost("/v1/session/logout", (HttpContext http) => Authorized(http, session =>
        {
            foreach (var table in new[] { accessTokens, refreshTokens })
                foreach (var token in table.Where(entry => entry.Value == session).Select(entry => entry.Key).ToList()) table.Remove(token);
            return Ok(new { });
        }));
        app.MapGet("/v1/license-keys", (HttpContext http) => Results.Json(new
        {
            issuer = Issuer(http),
            keys = new[] { new { kid = "license-1", alg = "ES256", public_key_pem = licensePublicKeyPem } },
        }));

        app.MapGet("/v1/me", (HttpContext http) => Authorized(http, _ => Ok(new AccountView(userId, product.ProductId, null, userName))));
        app.MapGet("/v1/me/memberships", (HttpContext http) => Authorized(http, _ => Ok(Status() == CommercialEntitlementStatus.Free
            ? Array.Empty<MembershipSummaryView>()
            : [new MembershipSummaryView(userId, product.ProductId, product.ProductCode, product.DisplayName, Status(), activeUntil, perpetual)])));
        var p = app.MapGroup("/v1/products/{code}").AddEndpointFilter(async (context, next) =>
            (string?)context.HttpContext.Request.RouteValues["code"] == product.ProductCode
                ? await next(context).ConfigureAwait(false)
                : Error(404, "PRODUCT_NOT_FOUND", "No such product."));
        p.MapGet("/plans", () => Ok(Catalog()));
        p.MapGet("/devices/{device}/trial-uses", (string device) => Locked(() => Ok(TrialUses(device, null))));
        p.MapPost("/devices/{device}/trial-uses", (HttpContext http, string device) => Locked(() => ConsumeTrialUse(http, device)));
        p.MapDelete("/devices/{device}/trial-uses/{key}", (string device, string key) => Locked(() =>
            trialUses.TryGetValue(device, out var used) && used.Remove(key)
                ? Ok(TrialUses(device, key))
                : Error(404, "TRIAL_USE_NOT_FOUND", "No trial use was recorded under that key.")));
        p.MapGet("/me/entitlements", (HttpContext http) => Authorized(http, _ => Ok(Entitlement())));
        p.MapPost("/trials", (HttpContext http) => Authorized(http, _ => Idempotent(http, "trial", () =>
        {
            if (trialClaimed || Status() == CommercialEntitlementStatus.PaidActive)
                return (null, Error(409, "TRIAL_ALREADY_USED", "The trial of this product was already used."));
            trialClaimed = true;
            (status, activeFrom, activeUntil, perpetual) = (CommercialEntitlementStatus.TrialActive, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(product.TrialDays), false);
            version++;
            return (Entitlement(), null);
        }, reply => ((ProductEntitlementView)reply) with { IsReplay = true })));
        p.MapPost("/orders", (HttpContext http, OrderRequest body) => Authorized(http, _ => Idempotent(http, "order", () =>
        {
            var plan = product.Plans.FirstOrDefault(plan => plan.PlanId == body.PlanId);
            if (plan is null || body.Revision is not (null or 1)) return (null, Error(404, "PLAN_NOT_FOUND", "No such plan or revision."));
            if (!body.AcceptedTerms) return (null, Error(400, "TERMS_NOT_ACCEPTED", "The terms must be accepted."));
            var order = new Order { Plan = plan };
            orders.Add(order.Id, order);
            return (OrderView(order), null);
        }, reply => ((ProductOrderView)reply) with { IsReplay = true })));
        p.MapGet("/orders", (HttpContext http) => Authorized(http, _ => Ok(orders.Values.OrderBy(order => order.Created).Select(OrderView).ToArray())));
        p.MapGet("/orders/{id:guid}", (HttpContext http, Guid id) => Authorized(http, _ => WithOrder(id, order => Ok(OrderView(order)))));
        p.MapPost("/orders/{id:guid}/payments", (HttpContext http, Guid id, PaymentRequest body) => Authorized(http, _ => WithOrder(id, order => Idempotent(http, "payment", () =>
        {
            if (order.Paid is not null) return (null, Error(409, "ORDER_ALREADY_PAID", "The order is already paid."));
            var now = DateTimeOffset.UtcNow;
            var attempt = new ProductPaymentAttemptView(Guid.NewGuid(), userId, product.ProductId, order.Id, "stand-in", body.Channel, "stand-in", 1,
                product.Environment, "pending", null, order.Plan.PriceMinor, order.Plan.Currency, now, now.AddMinutes(15), null, null, false);
            order.Attempts.Add(attempt);
            return (attempt, null);
        }, reply => ((ProductPaymentAttemptView)reply) with { IsReplay = true }))));
        p.MapGet("/orders/{id:guid}/payments", (HttpContext http, Guid id) => Authorized(http, _ => WithOrder(id, order => Ok(order.Attempts))));
        p.MapPost("/orders/{id:guid}/payments/{attempt:guid}/query", (HttpContext http, Guid id, Guid attempt) =>
            Authorized(http, _ => WithAttempt(id, attempt, value => value with { LastQueriedAtUtc = DateTimeOffset.UtcNow })));
        p.MapPost("/orders/{id:guid}/payments/{attempt:guid}/close", (HttpContext http, Guid id, Guid attempt) =>
            Authorized(http, _ => WithAttempt(id, attempt, value => value.Status == "pending" ? value with { Status = "closed", ClosedAtUtc = DateTimeOffset.UtcNow } : value)));
        p.MapGet("/orders/{id:guid}/refund-preview", (HttpContext http, Guid id) => Authorized(http, _ => WithOrder(id, order =>
        {
            var before = order.Paid is null ? [] : new[] { new RefundTimelineView("order", order.Id.ToString("D"), order.Paid, order.Plan.DurationDays == 0 ? null : order.Paid.Value.AddDays(order.Plan.DurationDays), order.Plan.DurationDays == 0) };
            return Ok(new ProductRefundPreviewView(userId, product.ProductId, order.Id, order.Paid is null ? 0 : order.Plan.PriceMinor, order.Plan.Currency,
                order.Paid is null ? 0 : order.Plan.DurationDays, version, DateTimeOffset.UtcNow, before, [], null, order.Paid is not null && order.Plan.DurationDays == 0));
        })));
        p.MapPost("/orders/{id:guid}/refunds", (HttpContext http, Guid id, RefundRequest body) => Authorized(http, _ => WithOrder(id, order => Idempotent(http, "refund", () =>
        {
            if (order.Paid is null) return (null, Error(409, "ORDER_NOT_PAID", "Only a paid order can be refunded."));
            if (body.ExpectedEntitlementVersion is { } expected && expected != version)
                return (null, Error(409, "ENTITLEMENT_VERSION_MISMATCH", "The entitlement changed since the preview."));
            order.RefundStatus = "requested";
            return (new ProductRefundView(Guid.NewGuid(), userId, product.ProductId, order.Id, order.Plan.PriceMinor, order.Plan.Currency, "pending", body.Reason,
                DateTimeOffset.UtcNow, null, false), null);
        }, reply => ((ProductRefundView)reply) with { IsReplay = true }))));
        app.MapPost("/_development/products/{code}/orders/{id:guid}/payment-notifications", (HttpContext http, string code, Guid id, NotificationRequest body) =>
            product.Environment != "Development" || code != product.ProductCode
                ? Error(404, "NOT_FOUND", "Payment simulation exists only in the Development environment.")
                : !testPayments
                ? Error(403, "PAYMENT_SIMULATION_REFUSED", "Billing answers unpaid: only the tests' own stand-in marks an order paid.")
                : Authorized(http, _ => WithOrder(id, order => PaymentNotification(order, body.NotificationId))));

        p.MapPost("/device-challenges", (HttpContext http, ChallengeRequest body) => Authorized(http, _ => CreateChallenge(body)));
        p.MapPost("/device-proofs", (HttpContext http, ProofRequest body) => Authorized(http, _ => CompleteProof(body)));
        p.MapGet("/devices", (HttpContext http, Guid? currentInstallationId) => Authorized(http, _ => Ok(devices.Select(entry =>
            new DeviceView(entry.Key, entry.Value.DisplayName, entry.Value.LastSeen, entry.Value.Revoked ? "revoked" : "active", null, entry.Key == currentInstallationId)).ToArray())));
        p.MapDelete("/devices/{id:guid}", (HttpContext http, Guid id) => Authorized(http, _ =>
        {
            if (!devices.TryGetValue(id, out var device)) return Error(404, "DEVICE_NOT_FOUND", "No such device.");
            device.Revoked = true;
            return Ok(new { });
        }));
    }

    private sealed record OrderRequest(Guid PlanId, int? Revision, bool AcceptedTerms);
    private sealed record PaymentRequest(string Channel);
    private sealed record RefundRequest(string Reason, long? ExpectedEntitlementVersion);
    private sealed record NotificationRequest(string NotificationId);
    private sealed record ChallengeRequest(Guid InstallationId, string Purpose, string? PublicKeyPem, string? DisplayName);
    private sealed record ProofRequest(Guid ChallengeId, string SignatureBase64);

    private static string Issuer(HttpContext http) => $"{http.Request.Scheme}://{http.Request.Host}";

    private static IResult Ok(object data) => Results.Json(new { request_id = Guid.NewGuid().ToString("N"), data }, StandIn.Json);

    private static IResult Error(int statusCode, string code, string message) =>
        Results.Json(new { request_id = Guid.NewGuid().ToString("N"), code, message }, StandIn.Json, statusCode: statusCode);

    private IResult Locked(Func<IResult> handle)
    {
        lock (gate) return handle();
    }

    /// <summary>Runs the handler for the session that the bearer token belongs to, or answers 401.</summary>
    private IResult Authorized(HttpContext http, Func<Guid, IResult> handle)
    {
        var header = http.Request.Headers.Authorization.ToString();
        lock (gate)
        {
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && accessTokens.TryGetValue(header[7..], out var session)
                ? handle(session)
                : Error(401, "UNAUTHORIZED", "The access token is missing, expired or revoked.");
        }
    }

    /// <summary>The first reply made under an Idempotency-Key is kept and sent again, marked as a replay, for the same key.</summary>
    private IResult Idempotent(HttpContext http, string scope, Func<(object? Reply, IResult? Refusal)> create, Func<object, object> replay)
    {
        var key = http.Request.Headers["Idempotency-Key"].ToString();
        if (string.IsNullOrWhiteSpace(key)) return Error(400, "IDEMPOTENCY_KEY_REQUIRED", "An Idempotency-Key header is required.");
        if (replies.TryGetValue(scope + "|" + key, out var earlier)) return Ok(replay(earlier));
        var (reply, refusal) = create();
        if (refusal is not null) return refusal;
        replies[scope + "|" + key] = reply!;
        return Ok(reply!);
    }

    private IResult WithOrder(Guid id, Func<Order, IResult> handle) =>
        orders.TryGetValue(id, out var order) ? handle(order) : Error(404, "ORDER_NOT_FOUND", "No such order.");

    private IResult WithAttempt(Guid orderId, Guid attemptId, Func<ProductPaymentAttemptView, ProductPaymentAttemptView> change) => WithOrder(orderId, order =>
    {
        var index = order.Attempts.FindIndex(attempt => attempt.Id == attemptId);
        if (index < 0) return Error(404, "PAYMENT_NOT_FOUND", "No such payment attempt.");
        var attempt = order.Attempts[index] = change(order.Attempts[index]) with { IsReplay = false };
        return Ok(new ProductPaymentQueryView(attempt, OrderView(order).Status, OrderView(order).PaymentStatus, OrderView(order).FulfillmentStatus, false));
    });

    private IResult Authorize(HttpContext http)
    {
        var query = http.Request.Query;
        string redirect = query["redirect_uri"].ToString(), state = query["state"].ToString(), challenge = query["code_challenge"].ToString();
        if (query["client_id"] != product.ClientId || query["response_type"] != "code")
            return Results.BadRequest("unknown client or response type");
        if (!Uri.TryCreate(redirect, UriKind.Absolute, out var target) || target.Scheme != "http" || !target.IsLoopback)
            return Results.BadRequest("the redirect URI must be on loopback");
        var scopes = query["scope"].ToString().Split(' ');
        if (!scopes.Contains("openid") || query["code_challenge_method"] != "S256" || challenge.Length == 0)
            return Results.BadRequest("openid and PKCE S256 are required");
        // The stand-in's sign-in is plain: the one configured test user is approved at once.
        var code = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
        lock (gate) codes[code] = new AuthorizationCode(redirect, challenge, query["nonce"].ToString(), DateTimeOffset.UtcNow.AddMinutes(2));
        return Results.Redirect($"{redirect}?code={code}&state={Uri.EscapeDataString(state)}");
    }

    private async Task<IResult> TokenAsync(HttpRequest request)
    {
        var form = await request.ReadFormAsync().ConfigureAwait(false);
        if (form["client_id"] != product.ClientId) return Results.Json(new { error = "invalid_client" }, statusCode: 401);
        lock (gate)
        {
            Guid session;
            string? nonce = null;
            if (form["grant_type"] == "authorization_code")
            {
                var verifier = form["code_verifier"].ToString();
                if (!codes.Remove(form["code"].ToString(), out var code) || code.Expires < DateTimeOffset.UtcNow || code.RedirectUri != form["redirect_uri"]
                    || Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != code.Challenge)
                    return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
                session = Guid.NewGuid();
                nonce = code.Nonce;
            }
            else if (form["grant_type"] == "refresh_token")
            {
                // Refresh tokens rotate: a known one is spent and replaced; an unknown one is refused.
                if (!refreshTokens.Remove(form["refresh_token"].ToString(), out session))
                    return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            }
            else return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);

            var access = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
            var refresh = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
            accessTokens[access] = session;
            refreshTokens[refresh] = session;
            var reply = new Dictionary<string, object>
            {
                ["access_token"] = access, ["refresh_token"] = refresh, ["token_type"] = "Bearer", ["expires_in"] = (int)AccessLifetime.TotalSeconds,
            };
            if (form["grant_type"] == "authorization_code") reply["id_token"] = IdentityToken(Issuer(request.HttpContext), session, nonce);
            return Results.Json(reply);
        }
    }

    private string IdentityToken(string issuer, Guid session, string? nonce)
    {
        var claims = new Dictionary<string, object>
        {
            ["sub"] = userId.ToString("D"), ["session_id"] = session.ToString("D"), ["product_id"] = product.ProductId.ToString("D"),
            ["client_id"] = product.ClientId, ["product_code"] = product.ProductCode, ["name"] = userName,
        };
        if (!string.IsNullOrEmpty(nonce)) claims["nonce"] = nonce;
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = issuer, Audience = product.ClientId, Claims = claims, IssuedAt = DateTime.UtcNow, NotBefore = DateTime.UtcNow,
            Expires = DateTime.UtcNow.Add(AccessLifetime),
            SigningCredentials = new SigningCredentials(new RsaSecurityKey(identityKey) { KeyId = "id-1" }, SecurityAlgorithms.RsaSha256),
        });
    }

    private ProductCatalogView Catalog() => new(product.ProductId, product.ProductCode, product.DisplayName,
        new ProductPolicyView(product.TrialDays, product.DeviceLimit, product.MaximumOfflineHours, product.MaximumOfflineHours),
        product.Features,
        product.Plans.Select(plan => new PlanView(product.ProductId, plan.PlanId, 1, plan.Code, plan.DisplayName, plan.DurationDays, plan.PriceMinor,
            plan.Currency, TermsVersion, PaidFeatures, product.DeviceLimit, product.MaximumOfflineHours, true, DateTimeOffset.UnixEpoch, Guid.Empty)).ToArray());

    // The licence key pair is made at start and its private half let go at once: nothing here can sign a licence.
    private static string CreateLicensePublicKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return key.ExportSubjectPublicKeyInfoPem();
    }

    private string[] PaidFeatures => product.Features.Select(feature => feature.Code).ToArray();

    /// <summary>A trial or paid membership whose end has passed reads as expired.</summary>
    private CommercialEntitlementStatus Status() =>
        status is CommercialEntitlementStatus.TrialActive or CommercialEntitlementStatus.PaidActive && activeUntil <= DateTimeOffset.UtcNow
            ? CommercialEntitlementStatus.Expired
            : status;

    private ProductEntitlementView Entitlement()
    {
        var current = Status();
        var features = current is CommercialEntitlementStatus.TrialActive or CommercialEntitlementStatus.PaidActive ? PaidFeatures : [];
        return new(userId, product.ProductId, current, activeFrom, activeUntil, activeUntil, features, product.DeviceLimit,
            product.MaximumOfflineHours, version, false, perpetual);
    }

    private TrialUsesView TrialUses(string device, string? receipt)
    {
        var used = trialUses.TryGetValue(device, out var uses) ? uses.Count : 0;
        return new(product.ProductId, product.TrialUses, used, Math.Max(0, product.TrialUses - used), receipt);
    }

    private IResult ConsumeTrialUse(HttpContext http, string device)
    {
        var key = http.Request.Headers["Idempotency-Key"].ToString();
        if (string.IsNullOrWhiteSpace(key)) return Error(400, "IDEMPOTENCY_KEY_REQUIRED", "An Idempotency-Key header is required.");
        var uses = trialUses.TryGetValue(device, out var list) ? list : trialUses[device] = [];
        // A use already recorded under this key is not counted twice.
        if (!uses.Contains(key))
        {
            if (uses.Count >= product.TrialUses) return Error(409, "TRIAL_USES_EXHAUSTED", "This device has no trial uses left.");
            uses.Add(key);
        }
        return Ok(TrialUses(device, key));
    }

    private ProductOrderView OrderView(Order order)
    {
        var paid = order.Paid is not null;
        return new ProductOrderView(order.Id, userId, product.ProductId, order.Plan.PlanId, 1, paid ? "paid" : "pending_payment", order.Plan.PriceMinor,
            order.Plan.Currency, order.Plan.DurationDays, TermsVersion, PaidFeatures, product.DeviceLimit, product.MaximumOfflineHours, order.Created,
            order.Paid, null, false, paid ? "paid" : "unpaid", paid ? "fulfilled" : "unfulfilled", order.RefundStatus, paid ? "completed" : "open");
    }

    /// <summary>The Development-only notification that an order was paid: the one way an order becomes paid here.</summary>
    private IResult PaymentNotification(Order order, string notificationId)
    {
        if (replies.TryGetValue("notification|" + notificationId, out var earlier))
            return Ok(((DevelopmentPaymentView)earlier) with { IsReplay = true });
        var now = DateTimeOffset.UtcNow;
        if (order.Paid is null)
        {
            order.Paid = now;
            var index = order.Attempts.FindLastIndex(attempt => attempt.Status == "pending");
            if (index >= 0) order.Attempts[index] = order.Attempts[index] with { Status = "paid", ProviderTransactionId = "stand-in-" + notificationId };
            // A paid plan extends a running paid membership, or starts one now.
            var start = status == CommercialEntitlementStatus.PaidActive && activeUntil > now ? activeUntil.Value : now;
            perpetual = perpetual && status == CommercialEntitlementStatus.PaidActive || order.Plan.DurationDays == 0;
            (status, activeFrom, activeUntil) = (CommercialEntitlementStatus.PaidActive, activeFrom ?? now, perpetual ? null : start.AddDays(order.Plan.DurationDays));
            version++;
        }
        var reply = new DevelopmentPaymentView(Guid.NewGuid(), order.Id, false);
        replies["notification|" + notificationId] = reply;
        return Ok(reply);
    }

    private IResult CreateChallenge(ChallengeRequest body)
    {
        devices.TryGetValue(body.InstallationId, out var device);
        if (device?.Revoked == true) return Error(409, "DEVICE_REVOKED", "This device was revoked.");
        if (body.Purpose == ProductSessionOperations.RenewDeviceLicense && device is null)
            return Error(404, "DEVICE_NOT_REGISTERED", "This device is not registered.");
        if (body.Purpose == ProductSessionOperations.RegisterDevice && string.IsNullOrWhiteSpace(body.PublicKeyPem))
            return Error(400, "PUBLIC_KEY_REQUIRED", "Registering a device needs its public key.");
        if (body.Purpose is not (ProductSessionOperations.RegisterDevice or ProductSessionOperations.RenewDeviceLicense))
            return Error(400, "UNKNOWN_PURPOSE", "Unknown challenge purpose.");
        var challenge = new Challenge(body.InstallationId, body.Purpose, body.PublicKeyPem, body.DisplayName, RandomNumberGenerator.GetBytes(32), DateTimeOffset.UtcNow.AddMinutes(5));
        var id = Guid.NewGuid();
        challenges[id] = challenge;
        return Ok(new DeviceChallengeView(id, Convert.ToBase64String(challenge.Payload), challenge.Expires));
    }

    private IResult CompleteProof(ProofRequest body)
    {
        if (!challenges.Remove(body.ChallengeId, out var challenge) || challenge.Expires < DateTimeOffset.UtcNow)
            return Error(409, "CHALLENGE_EXPIRED", "The challenge is unknown, used or expired.");
        devices.TryGetValue(challenge.InstallationId, out var device);
        var pem = challenge.Purpose == ProductSessionOperations.RegisterDevice ? challenge.PublicKeyPem! : device?.PublicKeyPem;
        if (pem is null || device?.Revoked == true) return Error(409, "DEVICE_REVOKED", "This device was revoked.");
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(pem);
            if (!key.VerifyData(challenge.Payload, Convert.FromBase64String(body.SignatureBase64), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return Error(400, "INVALID_DEVICE_PROOF", "The proof does not match the device key.");
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or CryptographicException)
        {
            return Error(400, "INVALID_DEVICE_PROOF", "The proof or the device key is malformed.");
        }

        if (device is null)
        {
            if (devices.Values.Count(other => !other.Revoked) >= product.DeviceLimit)
                return Error(409, "DEVICE_LIMIT_REACHED", "The account has no free device slot.");
            devices[challenge.InstallationId] = device = new Device { PublicKeyPem = pem, DisplayName = challenge.DisplayName ?? "device" };
        }
        device.LastSeen = DateTimeOffset.UtcNow;
        // The licence service of this stand-in always refuses: no offline licence is signed here.
        return Error(403, "OFFLINE_LICENSE_REFUSED", "The stand-in licence service issues no device licences.");
    }
}
