/*
 * Wraps a product-scoped JSON HTTP API. Each public method builds a relative path under the
 * escaped product code and sends it through the shared HttpClient, then unwraps the reply's data
 * envelope or turns an error body into a ProductApiException. Authenticated calls go through
 * SendAsync. It takes a lease from the OIDC session for the bearer token, reads the reply, asks
 * the session to validate the lease, then checks that returned records belong to the lease's user
 * and product. Trial-use and plan-catalog calls send no bearer token but still compare the product
 * id with the session options. Entitlement calls bracket the request with begin and complete calls
 * on the session state, so a successful reply is committed as a snapshot.
 */
using AccountPlatform.Client.Core;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AccountPlatform.Client.Http;

/// <summary>
/// Instances are created only inside this assembly, from an already configured session and
/// HttpClient. Every path here is relative, so the HttpClient needs a base address for any request
/// to be sent.
/// </summary>
public sealed class ProductApiClient
{
    /// <summary>
    /// One options instance is shared by every request and response: Web defaults plus
    /// snake_case_lower names. For example, a property RequestId maps to request_id and
    /// ScheduledThroughUtc to scheduled_through_utc.
    /// </summary>
    private static readonly JsonSerializerOptions Json = CreateJsonOptions();

    private readonly ProductOidcSession session;
    private readonly HttpClient http;
    /// <summary>
    /// Holds the product code already percent-escaped, so it is spliced into paths without further
    /// escaping.
    /// </summary>
    private readonly string product;

    internal ProductApiClient(ProductOidcSession session, HttpClient http, string productCode)
    {
        this.session = session;
        this.http = http;
        // Escaping once here turns a code such as "a b" into "a%20b" in every route. A null code
        // throws from Uri.EscapeDataString.
        product = Uri.EscapeDataString(productCode);
    }

    /// <summary>
    /// SendAsync compares the returned account's user and product with the lease before it reaches
    /// the caller.
    /// </summary>
    public Task<AccountView> GetMeAsync(CancellationToken cancellationToken = default)
        => SendAsync<AccountView>(HttpMethod.Get, "v1/me", null, null, cancellationToken);

    public async Task<IReadOnlyList<MembershipSummaryView>> GetMyMembershipsAsync(CancellationToken cancellationToken = default)
    {
        var value = await SendAsync<IReadOnlyList<MembershipSummaryView>>(
            HttpMethod.Get,
            "v1/me/memberships",
            null,
            null,
            cancellationToken);
        // The current user id is read from session state after the reply arrives. Each
        // membership's UserId is rendered as "D" text (lowercase hex with hyphens) and compared
        // with ordinal string equality. An empty list passes, and a missing session raises
        // login_required.
        var currentUserId = session.State.CurrentSession?.UserId
            ?? throw new ProductOidcException("login_required", "请登录。");
        if (value.Any(membership => membership.UserId.ToString("D") != currentUserId))
            throw new ProductApiException(
                "RESPONSE_SCOPE_MISMATCH",
                "账号列表归属不匹配。",
                System.Net.HttpStatusCode.BadGateway,
                null);
        return value;
    }

    /// <summary>
    /// Anonymous overload with no bearer token and no nonce header; only the product scope of the
    /// reply is checked.
    /// </summary>
    public async Task<TrialUsesView> GetTrialUsesAsync(string deviceKey, CancellationToken cancellationToken = default)
    {
        var value = await SendAnonymousAsync<TrialUsesView>(
            HttpMethod.Get,
            $"v1/products/{product}/devices/{Uri.EscapeDataString(deviceKey)}/trial-uses",
            null,
            cancellationToken).ConfigureAwait(false);
        return CheckTrialScope(value);
    }

    /// <summary>
    /// A null, blank or over-200-character key fails before any request is made. Otherwise the key
    /// travels as the Idempotency-Key header on an unauthenticated POST.
    /// </summary>
    public async Task<TrialUsesView> ConsumeTrialUseAsync(string deviceKey, string idempotencyKey, CancellationToken cancellationToken = default)
    {
        idempotencyKey = RequireIdempotencyKey(idempotencyKey, nameof(idempotencyKey));
        using var request = CreateRequest(
            HttpMethod.Post,
            $"v1/products/{product}/devices/{Uri.EscapeDataString(deviceKey)}/trial-uses",
            null,
            idempotencyKey);
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return CheckTrialScope(await ReadAsync<TrialUsesView>(response, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Same route as the anonymous read above, plus a nonce header when nonce is non-empty.
    /// </summary>
    public async Task<TrialUsesView> GetTrialUsesAsync(string deviceKey, string nonce, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(
            HttpMethod.Get,
            $"v1/products/{product}/devices/{Uri.EscapeDataString(deviceKey)}/trial-uses",
            null,
            null);
        AddNonce(request, nonce);
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return CheckTrialScope(await ReadAsync<TrialUsesView>(response, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Combines the idempotency header of the POST above with the optional nonce header.
    /// </summary>
    public async Task<TrialUsesView> ConsumeTrialUseAsync(string deviceKey, string idempotencyKey, string nonce, CancellationToken cancellationToken = default)
    {
        idempotencyKey = RequireIdempotencyKey(idempotencyKey, nameof(idempotencyKey));
        using var request = CreateRequest(
            HttpMethod.Post,
            $"v1/products/{product}/devices/{Uri.EscapeDataString(deviceKey)}/trial-uses",
            null,
            idempotencyKey);
        AddNonce(request, nonce);
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return CheckTrialScope(await ReadAsync<TrialUsesView>(response, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Unlike consume, the key is escaped into the last path segment and no Idempotency-Key header
    /// is sent. For example, key "k/1" is sent as "k%2F1".
    /// </summary>
    public async Task<TrialUsesView> ReleaseTrialUseAsync(string deviceKey, string idempotencyKey, string nonce, CancellationToken cancellationToken = default)
    {
        idempotencyKey = RequireIdempotencyKey(idempotencyKey, nameof(idempotencyKey));
        using var request = CreateRequest(
            HttpMethod.Delete,
            $"v1/products/{product}/devices/{Uri.EscapeDataString(deviceKey)}/trial-uses/{Uri.EscapeDataString(idempotencyKey)}",
            null,
            null);
        AddNonce(request, nonce);
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return CheckTrialScope(await ReadAsync<TrialUsesView>(response, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// A null or empty nonce leaves the request without the header, which is the only difference
    /// from the nonce-less route.
    /// </summary>
    private static void AddNonce(HttpRequestMessage request, string nonce)
    {
        if (!string.IsNullOrEmpty(nonce)) request.Headers.Add("X-Lanlemex-Nonce", nonce);
    }

    /// <summary>
    /// Trial data naming another product id than the configured one is reported as a BadGateway
    /// ProductApiException with code RESPONSE_SCOPE_MISMATCH.
    /// </summary>
    private TrialUsesView CheckTrialScope(TrialUsesView value)
    {
        if (value.ProductId != session.Options.ProductId)
        {
            throw new ProductApiException(
                "RESPONSE_SCOPE_MISMATCH",
                "试用次数归属不匹配。",
                System.Net.HttpStatusCode.BadGateway,
                null);
        }

        return value;
    }

    /// <summary>
    /// Anonymous read in which both the product id and the product code must match the session
    /// options. The code comparison is case-sensitive, and a mismatch throws InvalidDataException.
    /// </summary>
    public async Task<ProductCatalogView> GetPlansAsync(CancellationToken cancellationToken = default)
    {
        var value = await SendAnonymousAsync<ProductCatalogView>(
            HttpMethod.Get,
            "v1/products/" + product + "/plans",
            null,
            cancellationToken).ConfigureAwait(false);
        if (value.ProductId != session.Options.ProductId
            || !string.Equals(value.ProductCode, session.Options.ProductCode, StringComparison.Ordinal))
            throw new InvalidDataException("The API catalog belongs to a different product.");
        return value;
    }

    public async Task<ProductEntitlementView> GetEntitlementsAsync(CancellationToken cancellationToken = default)
    {
        // The token taken before sending goes to CommitEntitlement on success and to
        // CompleteRequest in finally. So it is completed even when the call throws or is
        // cancelled. It is committed only after the reply has passed every check in SendAsync.
        var request = session.State.BeginEntitlementRefreshRequest();
        try
        {
            var value = await SendAsync<ProductEntitlementView>(
                HttpMethod.Get,
                "v1/products/" + product + "/me/entitlements",
                null,
                null,
                cancellationToken).ConfigureAwait(false);
            CommitEntitlement(request, value);
            return value;
        }
        finally
        {
            session.State.CompleteRequest(request);
        }
    }

    public async Task<ProductEntitlementView> ClaimTrialAsync(string idempotencyKey, CancellationToken cancellationToken = default)
    {
        idempotencyKey = RequireIdempotencyKey(idempotencyKey, nameof(idempotencyKey));
        // Same begin, commit and complete bracket as GetEntitlementsAsync. The key is validated
        // before the bracket opens, so a bad key never touches session state.
        var request = session.State.BeginEntitlementRefreshRequest();
        try
        {
            var value = await SendAsync<ProductEntitlementView>(
                HttpMethod.Post,
                "v1/products/" + product + "/trials",
                null,
                idempotencyKey,
                cancellationToken).ConfigureAwait(false);
            CommitEntitlement(request, value);
            return value;
        }
        finally
        {
            session.State.CompleteRequest(request);
        }
    }

    /// <summary>
    /// The anonymous body names are already snake_case. A null revision is still sent as
    /// "revision": null because Web defaults do not skip nulls. The key is validated while the
    /// arguments are evaluated, before any request.
    /// </summary>
    public Task<ProductOrderView> CreateOrderAsync(
        Guid planId,
        int? revision,
        string idempotencyKey,
        bool acceptTerms,
        CancellationToken cancellationToken = default)
        => SendAsync<ProductOrderView>(
            HttpMethod.Post,
            "v1/products/" + product + "/orders",
            new { plan_id = planId, revision, accepted_terms = acceptTerms },
            RequireIdempotencyKey(idempotencyKey, nameof(idempotencyKey)),
            cancellationToken);

    /// <summary>
    /// ValidateResponseBinding checks every order in the list against the lease's user and product.
    /// </summary>
    public Task<IReadOnlyList<ProductOrderView>> GetOrdersAsync(CancellationToken cancellationToken = default)
        => SendAsync<IReadOnlyList<ProductOrderView>>(HttpMethod.Get, "v1/products/" + product + "/orders", null, null, cancellationToken);

    /// <summary>
    /// {orderId:D} renders the Guid as lowercase hyphenated text in the path.
    /// </summary>
    public Task<ProductOrderView> GetOrderAsync(Guid orderId, CancellationToken cancellationToken = default)
        => SendAsync<ProductOrderView>(HttpMethod.Get, $"v1/products/{product}/orders/{orderId:D}", null, null, cancellationToken);

    /// <summary>
    /// Channel and key are checked before sending. After SendAsync has bound the attempt to the
    /// user and product, it must also name this order.
    /// </summary>
    public async Task<ProductPaymentAttemptView> CreatePaymentAttemptAsync(
        Guid orderId,
        string channel,
        string idempotencyKey,
        CancellationToken cancellationToken = default)
    {
        var value = await SendAsync<ProductPaymentAttemptView>(
            HttpMethod.Post,
            $"v1/products/{product}/orders/{orderId:D}/payments",
            new { channel = RequireText(channel, nameof(channel)) },
            RequireIdempotencyKey(idempotencyKey, nameof(idempotencyKey)),
            cancellationToken).ConfigureAwait(false);
        ValidatePaymentOrder(value, orderId);
        return value;
    }

    /// <summary>
    /// Every attempt in the list must carry the requested order id; an empty list passes.
    /// </summary>
    public async Task<IReadOnlyList<ProductPaymentAttemptView>> GetPaymentAttemptsAsync(
        Guid orderId,
        CancellationToken cancellationToken = default)
    {
        var value = await SendAsync<IReadOnlyList<ProductPaymentAttemptView>>(
            HttpMethod.Get,
            $"v1/products/{product}/orders/{orderId:D}/payments",
            null,
            null,
            cancellationToken).ConfigureAwait(false);
        ValidatePaymentOrder(value, orderId);
        return value;
    }

    /// <summary>
    /// A POST route that returns status. The reply's nested attempt must match both the order id
    /// and the attempt id.
    /// </summary>
    public async Task<ProductPaymentQueryView> QueryPaymentAsync(
        Guid orderId,
        Guid attemptId,
        CancellationToken cancellationToken = default)
    {
        var value = await SendAsync<ProductPaymentQueryView>(
            HttpMethod.Post,
            $"v1/products/{product}/orders/{orderId:D}/payments/{attemptId:D}/query",
            null,
            null,
            cancellationToken).ConfigureAwait(false);
        ValidatePaymentOrder(value, orderId, attemptId);
        return value;
    }

    /// <summary>
    /// Same double id check as QueryPaymentAsync, on the close route.
    /// </summary>
    public async Task<ProductPaymentQueryView> ClosePaymentAttemptAsync(
        Guid orderId,
        Guid attemptId,
        CancellationToken cancellationToken = default)
    {
        var value = await SendAsync<ProductPaymentQueryView>(
            HttpMethod.Post,
            $"v1/products/{product}/orders/{orderId:D}/payments/{attemptId:D}/close",
            null,
            null,
            cancellationToken).ConfigureAwait(false);
        ValidatePaymentOrder(value, orderId, attemptId);
        return value;
    }

    /// <summary>
    /// expectedEntitlementVersion is sent as null when omitted. The refund reply must name the same
    /// order, on top of the user and product binding in SendAsync.
    /// </summary>
    public async Task<ProductRefundView> RequestRefundAsync(
        Guid orderId,
        string reason,
        string idempotencyKey,
        long? expectedEntitlementVersion = null,
        CancellationToken cancellationToken = default)
    {
        var value = await SendAsync<ProductRefundView>(
            HttpMethod.Post,
            $"v1/products/{product}/orders/{orderId:D}/refunds",
            new { reason = RequireText(reason, nameof(reason)), expected_entitlement_version = expectedEntitlementVersion },
            RequireIdempotencyKey(idempotencyKey, nameof(idempotencyKey)),
            cancellationToken).ConfigureAwait(false);
        if (value.OrderId != orderId) throw new InvalidDataException("The API response belongs to a different order.");
        return value;
    }

    public async Task<ProductRefundPreviewView> PreviewRefundAsync(Guid orderId, CancellationToken cancellationToken = default)
    {
        var value = await SendAsync<ProductRefundPreviewView>(
            HttpMethod.Get,
            $"v1/products/{product}/orders/{orderId:D}/refund-preview",
            null,
            null,
            cancellationToken).ConfigureAwait(false);
        // The preview is bound to the user and product in SendAsync and to the order here.
        if (value.OrderId != orderId) throw new InvalidDataException("The API response belongs to a different order.");
        return value;
    }

    public Task<DevelopmentPaymentView> AcceptDevelopmentPaymentAsync(
        Guid orderId,
        string notificationId,
        CancellationToken cancellationToken = default)
    {
        // The environment check runs before argument validation and before any request. A
        // non-Development client fails with InvalidOperationException whatever the input.
        EnsureDevelopmentClient();
        return SendAsync<DevelopmentPaymentView>(
            HttpMethod.Post,
            $"_development/products/{product}/orders/{orderId:D}/payment-notifications",
            new { notification_id = RequireText(notificationId, nameof(notificationId)) },
            null,
            cancellationToken);
    }

    /// <summary>
    /// publicKeyPem and displayName are sent as JSON nulls when absent. DeviceChallengeView is not
    /// a case in ValidateResponseBinding, so only the session's lease validation applies to the
    /// reply.
    /// </summary>
    public Task<DeviceChallengeView> CreateDeviceChallengeAsync(
        Guid installationId,
        string purpose,
        string? publicKeyPem = null,
        string? displayName = null,
        CancellationToken cancellationToken = default)
        => SendAsync<DeviceChallengeView>(
            HttpMethod.Post,
            "v1/products/" + product + "/device-challenges",
            new { installation_id = installationId, purpose, public_key_pem = publicKeyPem, display_name = displayName },
            null,
            cancellationToken);

    public Task<DeviceLicenseView> CompleteDeviceProofAsync(Guid challengeId, string signatureBase64, CancellationToken cancellationToken = default)
        => SendAsync<DeviceLicenseView>(
            HttpMethod.Post,
            "v1/products/" + product + "/device-proofs",
            new { challenge_id = challengeId, signature_base64 = signatureBase64 },
            null,
            cancellationToken);

    public Task<IReadOnlyList<DeviceView>> GetDevicesAsync(CancellationToken cancellationToken = default)
        => SendAsync<IReadOnlyList<DeviceView>>(HttpMethod.Get, "v1/products/" + product + "/devices", null, null, cancellationToken);

    /// <summary>
    /// Guid.Empty is rejected locally. Any other id is placed in the query string as
    /// currentInstallationId.
    /// </summary>
    public Task<IReadOnlyList<DeviceView>> GetDevicesAsync(Guid currentInstallationId, CancellationToken cancellationToken = default)
    {
        if (currentInstallationId == Guid.Empty)
            throw new ArgumentException("Installation ID is required.", nameof(currentInstallationId));
        return SendAsync<IReadOnlyList<DeviceView>>(
            HttpMethod.Get,
            $"v1/products/{product}/devices?currentInstallationId={currentInstallationId:D}",
            null,
            null,
            cancellationToken);
    }

    /// <summary>
    /// The reply carries no data, yet it still goes through ReadAsync. Error statuses raise
    /// ProductApiException, and a success body must parse as a JSON envelope.
    /// </summary>
    public Task RevokeDeviceAsync(Guid installationId, CancellationToken cancellationToken = default)
        => SendWithoutResultAsync(HttpMethod.Delete, $"v1/products/{product}/devices/{installationId:D}", cancellationToken);

    /// <summary>
    /// Uses no session lease and no binding check. The default completion option buffers the whole
    /// body before ReadAsync runs.
    /// </summary>
    private async Task<T> SendAnonymousAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(method, path, body, null);
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadAsync<T>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The lease supplies the bearer token and the cancellation token for sending and reading.
    /// ValidateAuthorizedResponse runs only after the body has been read, and the binding check
    /// runs last, so a value reaches the caller only if all three steps succeed. Disposal runs in
    /// reverse: response, then lease, then request.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string? idempotencyKey, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(method, path, body, idempotencyKey);
        using var lease = await session.BeginAuthorizedRequestAsync(cancellationToken).ConfigureAwait(false);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", lease.AccessToken);
        // ResponseHeadersRead returns once headers arrive, and ReadAsync then streams the body
        // under the same lease token.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, lease.Token).ConfigureAwait(false);
        var value = await ReadAsync<T>(response, lease.Token).ConfigureAwait(false);
        session.ValidateAuthorizedResponse(lease);
        ValidateResponseBinding(value, lease);
        return value;
    }

    /// <summary>
    /// Mirrors SendAsync without a result or binding check. The JsonElement read exists only to
    /// raise errors and envelope parse failures.
    /// </summary>
    private async Task SendWithoutResultAsync(HttpMethod method, string path, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(method, path, null, null);
        using var lease = await session.BeginAuthorizedRequestAsync(cancellationToken).ConfigureAwait(false);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", lease.AccessToken);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, lease.Token).ConfigureAwait(false);
        await ReadAsync<JsonElement>(response, lease.Token).ConfigureAwait(false);
        session.ValidateAuthorizedResponse(lease);
    }

    private static HttpRequestMessage CreateRequest(HttpMethod method, string path, object? body, string? idempotencyKey)
    {
        // HTTP/2 is requested, but RequestVersionOrLower lets the handler fall back to HTTP/1.1.
        var request = new HttpRequestMessage(method, path)
        {
            Version = System.Net.HttpVersion.Version20,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        };
        // A null body means no content and no Content-Type header.
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        // Whitespace keys are dropped silently here, which is why the public methods validate keys
        // before calling this.
        if (!string.IsNullOrWhiteSpace(idempotencyKey)) request.Headers.Add("Idempotency-Key", idempotencyKey);
        return request;
    }

    /// <summary>
    /// On success, the body is deserialized as {request_id, data} and data is returned. A literal
    /// JSON null body throws InvalidDataException.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<T>>(Json, cancellationToken).ConfigureAwait(false);
            return envelope is null ? throw new InvalidDataException("The API response envelope is missing.") : envelope.Data;
        }

        // On failure, the body is parsed as an error object if possible, and a JsonException is
        // swallowed. For example, a 503 with an HTML page raises code "http_error", message "HTTP
        // 503." and no request id.
        ApiError? error = null;
        try { error = await response.Content.ReadFromJsonAsync<ApiError>(Json, cancellationToken).ConfigureAwait(false); }
        catch (JsonException) { }
        throw new ProductApiException(error?.Code ?? "http_error", error?.Message ?? $"HTTP {(int)response.StatusCode}.", response.StatusCode, error?.RequestId);
    }

    private void CommitEntitlement(RequestGenerationToken request, ProductEntitlementView value)
    {
        // A missing current session at commit time raises login_required, even though the server
        // call succeeded.
        var current = session.State.CurrentSession
            ?? throw new ProductOidcException("login_required", "Sign-in is required.");
        // Expiry is null for perpetual entitlements; otherwise it is ScheduledThroughUtc when set,
        // falling back to ActiveUntilUtc. The session id comes from local state rather than from
        // the reply.
        var snapshot = new EntitlementSnapshot(
            value.ProductId.ToString("D"),
            value.UserId.ToString("D"),
            current.SessionId,
            value.Version,
            value.Status,
            value.IsPerpetual ? null : value.ScheduledThroughUtc ?? value.ActiveUntilUtc,
            value.FeatureCodes,
            false,
            null,
            value.IsPerpetual);
        session.State.CompleteEntitlementRequest(request, snapshot);
    }

    /// <summary>
    /// Switches on the runtime type of the reply, and lists match through IEnumerable, so every
    /// element of an order or attempt list is checked. Membership, device, challenge, license and
    /// development payment replies match no case and return unchecked.
    /// </summary>
    private static void ValidateResponseBinding<T>(T value, AuthorizedRequestLease lease)
    {
        void Require(Guid userId, Guid productId, AuthorizedRequestLease request)
        {
            if (userId != request.UserId || productId != request.ProductId)
                throw new InvalidDataException("The API response belongs to a different user or product.");
        }

        switch (value)
        {
            case AccountView account: Require(account.UserId, account.ProductId, lease); break;
            case ProductEntitlementView entitlement: Require(entitlement.UserId, entitlement.ProductId, lease); break;
            case ProductOrderView order: Require(order.UserId, order.ProductId, lease); break;
            case IEnumerable<ProductOrderView> orders: foreach (var order in orders) Require(order.UserId, order.ProductId, lease); break;
            case ProductPaymentAttemptView attempt: Require(attempt.UserId, attempt.ProductId, lease); break;
            case IEnumerable<ProductPaymentAttemptView> attempts: foreach (var attempt in attempts) Require(attempt.UserId, attempt.ProductId, lease); break;
            // Query results carry their user and product on the nested attempt.
            case ProductPaymentQueryView query: Require(query.Attempt.UserId, query.Attempt.ProductId, lease); break;
            case ProductRefundView refund: Require(refund.UserId, refund.ProductId, lease); break;
            case ProductRefundPreviewView preview: Require(preview.UserId, preview.ProductId, lease); break;
        }
    }

    private void EnsureDevelopmentClient()
    {
        // The comparison ignores case, so "development" and "DEVELOPMENT" also pass.
        if (!string.Equals(session.Options.Environment, "Development", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Development payment simulation is available only to Development clients.");
    }

    private static string RequireIdempotencyKey(string value, string parameterName)
    {
        // Null throws ArgumentNullException, and empty or whitespace throws ArgumentException. 200
        // characters is the longest accepted; 201 fails.
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        if (value.Length > 200)
            throw new ArgumentException("Idempotency keys must be no longer than 200 characters.", parameterName);
        return value;
    }

    private static string RequireText(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        return value;
    }

    private static void ValidatePaymentOrder(ProductPaymentAttemptView value, Guid orderId)
    {
        if (value.OrderId != orderId)
            throw new InvalidDataException("The API response belongs to a different order.");
    }

    private static void ValidatePaymentOrder(IEnumerable<ProductPaymentAttemptView> values, Guid orderId)
    {
        foreach (var value in values) ValidatePaymentOrder(value, orderId);
    }

    private static void ValidatePaymentOrder(ProductPaymentQueryView value, Guid orderId, Guid attemptId)
    {
        // Either an order mismatch or an attempt mismatch throws.
        if (value.Attempt.OrderId != orderId || value.Attempt.Id != attemptId)
            throw new InvalidDataException("The API response belongs to a different order or payment attempt.");
    }

    private static JsonSerializerOptions CreateJsonOptions()
    {
        var value = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        };
        // Enum values are written and read as snake_case strings; a member named PaidOut travels
        // as "paid_out".
        value.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower));
        return value;
    }

    /// <summary>
    /// Success bodies are wrapped as {request_id, data}, while error bodies are flat {request_id,
    /// code, message}.
    /// </summary>
    private sealed record ApiEnvelope<T>(string RequestId, T Data);
    private sealed record ApiError(string RequestId, string Code, string Message);
}
