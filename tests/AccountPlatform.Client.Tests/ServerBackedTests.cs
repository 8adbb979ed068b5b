/*
 * Runs ProductOidcSession, its API groups and the Windows device licence client against a real
 * HTTP server started in process on a loopback port the operating system picks. InitializeAsync
 * builds and starts the server with user "tester" and test payments turned on, then reads back its
 * bound address as the authority. DisposeAsync stops the server and deletes the temporary folder.
 * Session assembles a new product state and options for each call, so one test can run several
 * sessions and pass a store from one to the next. The browser classes fetch the authorize URL
 * directly instead of showing a page. RewritingHandler alters API replies to exercise the client's
 * scope checks.
 */
using System.Text;
using AccountPlatform.Client.Core;
using AccountPlatform.Client.Http;
using AccountPlatform.Client.Security;
using AccountPlatform.Client.Windows;
using AccountPlatform.StandInServer;
using Duende.IdentityModel.OidcClient.Browser;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace AccountPlatform.Client.Tests;

/// <summary>The OIDC session, the API groups and the device licence client against the account platform stand-in, started in-process on loopback.</summary>
public sealed class ServerBackedTests : IAsyncLifetime
{
    private static readonly Guid ProductId = Guid.Parse("7d4f1f3e-1c2b-4a5d-9e8f-0a1b2c3d4e5f");
    /// <summary>
    /// The folder is created when the instance is built. xUnit builds a new instance for each test,
    /// so each test gets its own folder.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("ap-server-tests-").FullName;
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test.
    /// </summary>
    private WebApplication server = null!;
    private Uri authority = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port. The real address is read back once
        // the server has started.
        server = StandIn.Build(["--urls", "http://127.0.0.1:0", "--user", "tester"], testPayments: true);
        await server.StartAsync();
        // The first bound address becomes the authority for every session and for the credential
        // scope built in the device test.
        authority = new Uri(server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());
    }

    public async Task DisposeAsync()
    {
        await server.DisposeAsync();
        Directory.Delete(directory, true);
    }

    // The host's part of sign-in: follow the authorize URL once and hand back its redirect.
    private sealed class RedirectBrowser : IBrowser
    {
        /// <summary>
        /// Returns the redirect Location, the callback URI with the server's answer, as the browser
        /// response.
        /// </summary>
        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
        {
            // Automatic redirects are off, so the authorize endpoint's redirect is read rather
            // than followed to a callback address where nothing listens.
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            using var response = await client.GetAsync(options.StartUrl, cancellationToken);
            return new BrowserResult { ResultType = BrowserResultType.Success, Response = response.Headers.Location!.AbsoluteUri };
        }
    }

    // Holds the first sign-in in the browser until released; later ones pass straight through.
    private sealed class HeldBrowser : IBrowser
    {
        private int calls;
        public TaskCompletionSource Entered { get; } = new();
        public TaskCompletionSource Released { get; } = new();

        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
        {
            // Interlocked keeps the count exact when sign-ins run at once. Only the first call
            // signals Entered and then waits for Released.
            if (Interlocked.Increment(ref calls) == 1)
            {
                Entered.SetResult();
                await Released.Task;
            }
            // After release, and for every later call, sign-in completes the same way
            // RedirectBrowser does it.
            return await new RedirectBrowser().InvokeAsync(options, cancellationToken);
        }
    }

    // Rewrites reply bodies, standing in for a server that answers for someone else.
    private sealed class RewritingHandler(string from, string to) : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Left off during sign-in and setup so those replies pass unchanged. The test switches it
        /// on afterwards.
        /// </summary>
        public bool Active { get; set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            if (!Active) return response;
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // Every occurrence of the from text, such as the product id, is replaced, so the
            // client sees a reply scoped to another product or user. The content type is set back
            // to JSON.
            response.Content = new StringContent(body.Replace(from, to), Encoding.UTF8, "application/json");
            return response;
        }
    }

    /// <summary>
    /// Every session registers "view" as free and "export" and "sync" as paid. The empty
    /// trusted-key map means no offline licence verifies. RefreshBeforeExpiry defaults to one
    /// minute.
    /// </summary>
    private ProductOidcSession Session(IProductTokenStore store, Guid? productId = null, string environment = "Development",
        TimeSpan? refreshBeforeExpiry = null, HttpMessageHandler? apiHandler = null, IBrowser? browser = null)
    {
        var id = productId ?? ProductId;
        var state = new ProductClientState(
            new ProductDefinition(new ProductContext(id.ToString("D"), "demo-desktop", environment), ["view"], ["export", "sync"]),
            new JwsOfflineLicenseVerifier(authority.AbsoluteUri, "demo-desktop", environment, new Dictionary<string, string>()));
        return new ProductOidcSession(state, new ProductOidcOptions
        {
            Authority = authority, RedirectUri = new Uri("http://127.0.0.1:7890/callback"), ClientId = "demo-desktop", ProductId = id,
            ProductCode = "demo", Environment = environment, Browser = browser ?? new RedirectBrowser(),
            RefreshBeforeExpiry = refreshBeforeExpiry ?? TimeSpan.FromMinutes(1),
        }, store, apiHandler: apiHandler);
    }

    /// <summary>
    /// Returns the thrown exception so the caller can check its Code.
    /// </summary>
    private static async Task<ProductApiException> Refused(Func<Task> call) => await Assert.ThrowsAsync<ProductApiException>(call);

    [Fact]
    public async Task Sign_in_binds_the_session_to_this_product()
    {
        await using var session = Session(new VolatileProductTokenStore());
        var identity = await session.SignInAsync();
        // The state's current session is the one that sign-in returned.
        Assert.Equal(identity.SessionId, session.State.CurrentSession?.SessionId);
        Assert.Equal("tester", (await session.Api.GetMeAsync()).DisplayName);

        var store = new VolatileProductTokenStore();
        // With a different product id, sign-in fails with product_context_mismatch and leaves no
        // session in the state or in the store.
        await using var other = Session(store, productId: Guid.NewGuid());
        Assert.Equal("product_context_mismatch", (await Assert.ThrowsAsync<ProductOidcException>(() => other.SignInAsync())).Code);
        Assert.Null(other.State.CurrentSession);
        Assert.Null(await store.LoadAsync());
    }

    [Fact]
    public async Task A_superseded_sign_in_leaves_the_newer_session_stored()
    {
        var store = new VolatileProductTokenStore();
        var browser = new HeldBrowser();
        await using var session = Session(store, browser: browser);
        // The first sign-in is started but not awaited, and it stops inside the browser. The
        // second one runs to completion while the first is held.
        var older = session.SignInAsync();
        await browser.Entered.Task;
        var newer = await session.SignInAsync();
        browser.Released.SetResult();
        // Once released, the older sign-in ends in cancellation instead of overwriting the newer
        // session.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => older);
        Assert.Equal(newer.SessionId, session.State.CurrentSession?.SessionId);
        // The store keeps SessionId as a Guid, while the state keeps it as a D-format string.
        Assert.Equal(newer.SessionId, (await store.LoadAsync())!.SessionId.ToString("D"));
    }

    [Fact]
    public async Task Stored_sessions_restore_fresh_or_through_one_refresh()
    {
        var store = new VolatileProductTokenStore();
        // await using ends this session before the next one restores. The store outlives it and
        // carries the tokens forward.
        await using (var first = Session(store)) await first.SignInAsync();
        var stored = (await store.LoadAsync())!;

        await using (var fresh = Session(store))
        {
            Assert.True(await fresh.RestoreAsync());
            Assert.Equal(stored.SessionId.ToString("D"), fresh.State.CurrentSession?.SessionId);
            // Restoring tokens that are still fresh returns the stored access token unchanged,
            // with no refresh.
            Assert.Equal(stored.AccessToken, await fresh.GetValidAccessTokenAsync());
        }

        // An expired access token is refreshed once for all concurrent callers: the rotated
        // refresh token would refuse a second refresh.
        await store.SaveAsync(stored with { AccessTokenExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(-1) });
        await using var expired = Session(store);
        // Five concurrent callers all receive the same new token, which shows that a single
        // refresh served all of them.
        var tokens = await Task.WhenAll(Enumerable.Range(0, 5).Select(_ => expired.GetValidAccessTokenAsync()));
        Assert.Single(tokens.Distinct());
        Assert.NotEqual(stored.AccessToken, tokens[0]);
        // The refresh replaces the access token but keeps the same session id.
        Assert.Equal(stored.SessionId.ToString("D"), expired.State.CurrentSession?.SessionId);
        Assert.Equal("tester", (await expired.Api.GetMeAsync()).DisplayName);
    }

    [Fact]
    public async Task Invalid_grant_drops_the_local_session()
    {
        var store = new VolatileProductTokenStore();
        await using (var first = Session(store)) await first.SignInAsync();
        var stored = (await store.LoadAsync())!;
        // With the access token already expired, restore has to refresh, and the server rejects
        // the replaced refresh token.
        await store.SaveAsync(stored with { RefreshToken = "revoked", AccessTokenExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(-1) });

        await using var session = Session(store);
        // The invalid_grant reply removes the session from the object, the store and the state.
        Assert.Equal("invalid_grant", (await Assert.ThrowsAsync<ProductOidcException>(() => session.RestoreAsync())).Code);
        Assert.False(session.HasSession);
        Assert.Null(await store.LoadAsync());
        Assert.Null(session.State.CurrentSession);
    }

    [Fact]
    public async Task Sign_out_clears_locally_and_revokes_remotely()
    {
        var store = new VolatileProductTokenStore();
        await using var session = Session(store);
        await session.SignInAsync();
        await session.SignOutAsync();
        Assert.Null(await store.LoadAsync());
        Assert.Null(session.State.CurrentSession);
        // With no session left, API calls throw ProductOidcException.
        await Assert.ThrowsAsync<ProductOidcException>(() => session.Api.GetMeAsync());
    }

    [Fact]
    public async Task Account_catalogue_and_trial_uses()
    {
        await using var session = Session(new VolatileProductTokenStore());
        await session.SignInAsync();
        var api = session.Api;
        var catalog = await api.GetPlansAsync();
        // The catalogue lists "monthly" then "lifetime", and a new user has no memberships.
        Assert.Equal(["monthly", "lifetime"], catalog.Plans.Select(plan => plan.Code));
        Assert.Empty(await api.GetMyMembershipsAsync());

        // Consuming use-1 on device-1 leaves 2. Releasing the same use puts it back, so the next
        // read shows 3.
        Assert.Equal(2, (await api.ConsumeTrialUseAsync("device-1", "use-1")).Remaining);
        await api.ReleaseTrialUseAsync("device-1", "use-1", "nonce-2");
        Assert.Equal(3, (await api.GetTrialUsesAsync("device-1", "nonce-3")).Remaining);
    }

    [Fact]
    public async Task Replies_for_another_user_or_product_are_refused()
    {
        // Replaces the product id in replies with a random one, so each reply appears to belong to
        // another product.
        var handler = new RewritingHandler(ProductId.ToString("D"), Guid.NewGuid().ToString("D"));
        await using var session = Session(new VolatileProductTokenStore(), apiHandler: handler);
        var user = Guid.Parse((await session.SignInAsync()).UserId);
        // The trial is claimed while the handler is still off, so this reply is read unchanged.
        await session.Api.ClaimTrialAsync("trial-1");
        handler.Active = true;
        // Depending on the call, a mismatch shows up either as InvalidDataException or as
        // ProductApiException with code RESPONSE_SCOPE_MISMATCH.
        await Assert.ThrowsAsync<InvalidDataException>(() => session.Api.GetMeAsync());
        Assert.Equal("RESPONSE_SCOPE_MISMATCH", (await Refused(() => session.Api.GetTrialUsesAsync("device-1"))).Code);
        await Assert.ThrowsAsync<InvalidDataException>(() => session.Api.GetPlansAsync());

        // The second session rewrites the signed-in user's id instead of the product id.
        var otherUser = new RewritingHandler(user.ToString("D"), Guid.NewGuid().ToString("D"));
        await using var second = Session(new VolatileProductTokenStore(), apiHandler: otherUser);
        await second.SignInAsync();
        otherUser.Active = true;
        Assert.Equal("RESPONSE_SCOPE_MISMATCH", (await Refused(() => second.Api.GetMyMembershipsAsync())).Code);
        await Assert.ThrowsAsync<InvalidDataException>(() => second.Api.GetEntitlementsAsync());
        // The refused entitlement reply leaves no entitlement in the state.
        Assert.Null(second.State.Snapshot.Entitlement);
    }

    [Fact]
    public async Task Entitlements_and_a_claimed_trial_are_committed_into_the_state()
    {
        await using var session = Session(new VolatileProductTokenStore());
        await session.SignInAsync();
        var free = await session.Api.GetEntitlementsAsync();
        // Fetching entitlements also commits them to the state: a new user is Free at version 1.
        Assert.Equal((CommercialEntitlementStatus.Free, 1L), (session.State.Snapshot.CommercialStatus, session.State.Snapshot.Entitlement.EntitlementVersion));

        await session.Api.ClaimTrialAsync("trial-1");
        Assert.Equal(CommercialEntitlementStatus.TrialActive, session.State.Snapshot.CommercialStatus);
        // Claiming the trial raises the version by one and turns on both paid features.
        Assert.Equal(free.Version + 1, session.State.Snapshot.Entitlement.EntitlementVersion);
        Assert.Equal(["export", "sync"], session.State.Snapshot.Entitlement.ActiveFeatures.Order());
        // Paid features still need the offline licence that nothing issues here.
        Assert.Equal(FeatureAccessStatus.OnlineVerificationRequired, session.State.EvaluateFeature("export").Status);
    }

    [Fact]
    public async Task Orders_stay_unpaid_until_the_development_notification()
    {
        await using var session = Session(new VolatileProductTokenStore());
        await session.SignInAsync();
        var api = session.Api;
        var plan = (await api.GetPlansAsync()).Plans[0];
        // The first catalogue plan is ordered by its id and revision, with the terms accepted.
        var order = await api.CreateOrderAsync(plan.PlanId, plan.Revision, "order-1", acceptTerms: true);
        Assert.Equal(order.Id, (await api.GetOrdersAsync()).Single().Id);
        var attempt = await api.CreatePaymentAttemptAsync(order.Id, "qr", "pay-1");
        // A new payment attempt starts unpaid, and it is closed again before the notification
        // arrives.
        Assert.Equal("unpaid", (await api.QueryPaymentAsync(order.Id, attempt.Id)).PaymentStatus);
        await api.ClosePaymentAttemptAsync(order.Id, attempt.Id);

        // Only this test's own stand-in accepts the Development payment notification.
        await api.AcceptDevelopmentPaymentAsync(order.Id, "notification-1");
        // After the notification the order reads as paid and the entitlement as PaidActive.
        Assert.Equal("paid", (await api.GetOrderAsync(order.Id)).PaymentStatus);
        Assert.Equal(CommercialEntitlementStatus.PaidActive, (await api.GetEntitlementsAsync()).Status);
        var preview = await api.PreviewRefundAsync(order.Id);
        // The refund request quotes the entitlement version from the preview and comes back
        // pending.
        Assert.Equal("pending", (await api.RequestRefundAsync(order.Id, "changed my mind", "refund-1", preview.EntitlementVersion)).Status);

        await using var production = Session(new VolatileProductTokenStore(), environment: "Production");
        await production.SignInAsync();
        // A session for Production refuses the development notification with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => production.Api.AcceptDevelopmentPaymentAsync(order.Id, "notification-2"));
    }

    [Fact]
    public async Task Device_licence_client_is_refused_and_replaces_a_revoked_device_only_when_asked()
    {
        var protectedStore = new WindowsProtectedStore(directory);
        await using var session = Session(new VolatileProductTokenStore());
        await session.SignInAsync();
        using var identity = new WindowsDeviceIdentity(protectedStore);
        // Both clients share one protected store, so licence material and the watermark land in
        // the same folder.
        using var devices = new WindowsDeviceLicenseClient(session, identity, protectedStore);

        // The server refuses to issue a licence, yet the device is still recorded: it is listed
        // right after.
        Assert.Equal("OFFLINE_LICENSE_REFUSED", (await Refused(() => devices.RegisterAsync("desk"))).Code);
        var device = Assert.Single(await session.Api.GetDevicesAsync());
        Assert.Equal("OFFLINE_LICENSE_REFUSED", (await Refused(() => devices.EnsureAuthorizedAsync("desk"))).Code);

        await session.Api.RevokeDeviceAsync(device.InstallationId);
        // Once the device is revoked, EnsureAuthorizedAsync reports DEVICE_REVOKED.
        Assert.Equal("DEVICE_REVOKED", (await Refused(() => devices.EnsureAuthorizedAsync("desk"))).Code);
        // Passing true asks for the revoked device to be replaced. That gets past the revocation
        // and stops at the licence refusal again.
        Assert.Equal("OFFLINE_LICENSE_REFUSED", (await Refused(() => devices.EnsureAuthorizedAsync("desk", true, CancellationToken.None))).Code);

        // Nothing is cached: no checkpoint, then a checkpoint without a licence.
        Assert.Equal(OfflineLicenseVerificationFailure.OfflineWindowExpired, (await devices.RestoreCachedLicenseAsync()).Failure);
        // With nothing stored, CheckpointAsync throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => devices.CheckpointAsync());
        // The scope is built the same way the client's must be: authority without the trailing
        // slash, product id in D form and the user id from the session.
        var scope = new CredentialScope("Development", authority.AbsoluteUri.TrimEnd('/'), ProductId.ToString("D"), "demo-desktop", session.State.CurrentSession!.UserId);
        // The watermark is stored as Unix seconds in text, one minute in the past.
        await protectedStore.WriteAsync(scope, "trusted-time-high-watermark", Encoding.UTF8.GetBytes(DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds().ToString()));
        Assert.Equal(OfflineLicenseVerificationFailure.CredentialNotFound, (await devices.RestoreCachedLicenseAsync()).Failure);
        // With a watermark present, the checkpoint succeeds even though there is still no licence.
        await devices.CheckpointAsync();

        // Sign-out removes the user's local licence material.
        await devices.SignOutAsync();
        // Sign-out deletes the watermark and also ends the OIDC session.
        Assert.Null(await protectedStore.ReadAsync(scope, "trusted-time-high-watermark"));
        Assert.False(session.HasSession);
    }
}
