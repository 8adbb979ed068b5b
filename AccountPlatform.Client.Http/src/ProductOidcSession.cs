/*
 * Keeps one in-memory OIDC token set for a product session, bound to a user, session and product,
 * and coordinates sign-in, restore, refresh, authorized requests and sign-out around it. A
 * generation counter and a cancellation source, both guarded by generationGate, mark each session
 * epoch. Operations capture them at the start and check them again before committing, so work
 * begun before a sign-out or invalidation ends in OperationCanceledException instead of publishing
 * tokens. mutationGate serializes saving to the token store and swapping the field, and the save
 * always comes first. refreshGate makes restore and refresh single-flight. The two lease types
 * carry a captured identity and a linked cancellation source for later checks.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Claims;
using AccountPlatform.Client.Core;

namespace AccountPlatform.Client.Http;

/// <summary>
/// Serializes product-client token refresh while preserving account/session/product identity binding.
/// </summary>
public sealed class ProductOidcSession : IAsyncDisposable
{
    /// <summary>
    /// Guards generation, tokens and generationCancellation; it is held only for short synchronous
    /// sections and never across an await.
    /// </summary>
    private readonly object generationGate = new();
    /// <summary>
    /// Serializes token-store writes and the swap of tokens; sign-out waits on it so that a save
    /// already in progress finishes before the store is cleared.
    /// </summary>
    private readonly SemaphoreSlim mutationGate = new(1, 1);
    /// <summary>
    /// Single-flight gate for restore and refresh; SemaphoreSlim is not reentrant, so code holding
    /// it must call RefreshCoreAsync rather than RefreshAsync.
    /// </summary>
    private readonly SemaphoreSlim refreshGate = new(1, 1);
    /// <summary>
    /// Cancelled and replaced whenever the generation advances, so linked tokens handed to
    /// in-flight work fire on sign-out or invalidation.
    /// </summary>
    private CancellationTokenSource generationCancellation = new();

    /// <summary>
    /// Validates options before building the protocol client; the API client's base address is the
    /// authority with a trailing slash, and the system clock is used.
    /// </summary>
    public ProductOidcSession(
        ProductClientState state,
        ProductOidcOptions options,
        IProductTokenStore tokenStore,
        HttpMessageHandler? backchannelHandler = null,
        HttpMessageHandler? apiHandler = null)
        : this(state, options, tokenStore, new DuendeOidcProtocolClient(Validate(options), backchannelHandler),
            new HttpClient(apiHandler ?? new HttpClientHandler()) { BaseAddress = AuthorityBase(options) }, TimeProvider.System)
    {
    }

    /// <summary>
    /// Injection point for protocol, HTTP client and clock; throws ArgumentException when the
    /// state's product context differs from options.
    /// </summary>
    internal ProductOidcSession(
        ProductClientState state,
        ProductOidcOptions options,
        IProductTokenStore tokenStore,
        IOidcProtocolClient protocol,
        HttpClient apiHttpClient,
        TimeProvider clock)
    {
        this.state = state ?? throw new ArgumentNullException(nameof(state));
        this.options = Validate(options);
        this.tokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
        this.protocol = protocol ?? throw new ArgumentNullException(nameof(protocol));
        this.apiHttpClient = apiHttpClient ?? throw new ArgumentNullException(nameof(apiHttpClient));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
        ValidateStateProduct();
    }

    private readonly ProductClientState state;
    private readonly ProductOidcOptions options;
    private readonly IProductTokenStore tokenStore;
    private readonly IOidcProtocolClient protocol;
    private readonly HttpClient apiHttpClient;
    private readonly TimeProvider clock;
    /// <summary>
    /// Advanced with checked arithmetic, so overflow throws instead of wrapping back to a value an
    /// old operation captured.
    /// </summary>
    private long generation;
    /// <summary>
    /// Null means no in-memory session.
    /// </summary>
    private OidcTokenSet? tokens;
    private bool disposed;

    /// <summary>The generic language-independent product client state.</summary>
    public ProductClientState State => state;

    /// <summary>Immutable product/OIDC options.</summary>
    public ProductOidcOptions Options => options;

    /// <summary>Authenticated product REST surface bound to this OIDC session.</summary>
    public ProductApiClient Api => new(this, apiHttpClient, options.ProductCode);

    /// <summary>Whether an in-memory product session is current.</summary>
    public bool HasSession
    {
        get
        {
            lock (generationGate)
            {
                return tokens is not null;
            }
        }
    }

    /// <summary>Start OpenID Connect sign-in after cancelling and releasing stale request state.</summary>
    public async Task<SessionIdentity> SignInAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Every failure path after this point calls CompleteRequest, so the pending request is
        // released.
        var request = state.BeginSignInRequest();
        // Captured before the interactive login, so a sign-out during login cancels it and makes
        // any result stale.
        var (operationGeneration, operationToken) = CaptureGeneration(cancellationToken);
        using var _ = operationToken;
        ProtocolLoginResult result;
        try
        {
            result = await protocol.LoginAsync(operationToken.Token).ConfigureAwait(false);
        }
        catch
        {
            state.CompleteRequest(request);
            throw;
        }
        if (result.IsError)
        {
            state.CompleteRequest(request);
            // Falls back to fixed code and message when the server omits them.
            throw new ProductOidcException(result.Error ?? "oidc_login_failed", result.ErrorDescription ?? "OpenID Connect sign-in failed.");
        }
        try
        {
            // Claims are checked against options before anything is stored, so a token for another
            // product never reaches the store.
            var identity = ValidateIdentity(result.User);
            var next = CreateTokenSet(result.AccessToken, result.RefreshToken, result.IdentityToken, result.AccessTokenExpiration, identity);
            await mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Generation is checked after acquiring the gate, because a sign-out may have run
                // while this call waited.
                EnsureCurrent(operationGeneration, operationToken.Token);
                // A sign-in that CompleteSignIn will refuse (begun during a session, or superseded
                // by one completed since) is refused before saving, so the stored tokens stay.
                if (request.UserId is not null || state.Snapshot.Generation != request.Generation)
                {
                    throw new OperationCanceledException("The sign-in result became stale.");
                }
                // Persisted before publishing in memory; if the save throws, the outer catch
                // releases the request and tokens stay unchanged.
                await tokenStore.SaveAsync(next, cancellationToken).ConfigureAwait(false);
                lock (generationGate)
                {
                    // Checked again under the lock because sign-out advances generation without
                    // first holding mutationGate; its later ClearAsync waits for this gate, so
                    // anything saved here is then removed.
                    if (generation != operationGeneration
                        || operationToken.IsCancellationRequested
                        || !state.CompleteSignIn(request, identity))
                    {
                        throw new OperationCanceledException("The sign-in result became stale.");
                    }
                    tokens = next;
                }
                return identity;
            }
            finally
            {
                mutationGate.Release();
            }
        }
        catch
        {
            // Releases the request for any failure, staleness included, and rethrows the original
            // exception.
            state.CompleteRequest(request);
            throw;
        }
    }

    /// <summary>Restore a persisted session and enter Restoring if the access token must be refreshed.</summary>
    public async Task<bool> RestoreAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Held for the whole restore, so restore and RefreshAsync never overlap.
        await refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var loaded = await tokenStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            // An empty store clears the local session (new generation, state signed out) and
            // reports false.
            if (loaded is null)
            {
                await ClearLocalSessionAsync(cancellationToken).ConfigureAwait(false);
                return false;
            }
            // Blank tokens or empty ids throw InvalidDataException before anything is adopted.
            ValidateStoredTokens(loaded);
            // Read once under the lock: a concurrent sign-out may clear the field.
            OidcTokenSet? inMemory;
            lock (generationGate)
            {
                inMemory = tokens;
            }
            // Same session already in memory: return at once if still fresh, otherwise refresh
            // from the stored set.
            if (inMemory?.SessionId == loaded.SessionId)
            {
                if (!NeedsRefresh(inMemory))
                {
                    return true;
                }
                // RefreshCoreAsync is called directly because refreshGate is already held.
                await RefreshCoreAsync(loaded, forceRefresh: true, cancellationToken).ConfigureAwait(false);
                state.CompleteRestore(new(loaded.UserId.ToString("D"), loaded.SessionId.ToString("D")));
                return true;
            }
            // Captured only on the path that replaces or refreshes the in-memory session.
            var (operationGeneration, operationToken) = CaptureGeneration(cancellationToken);
            using var _ = operationToken;
            if (NeedsRefresh(loaded))
            {
                // Expired stored tokens put state into Restoring; RefreshCoreAsync both saves and
                // publishes the refreshed set.
                state.BeginRestore();
                await RefreshCoreAsync(loaded, forceRefresh: true, cancellationToken).ConfigureAwait(false);
                state.CompleteRestore(new(loaded.UserId.ToString("D"), loaded.SessionId.ToString("D")));
                return true;
            }
            // A stored token that is still fresh is adopted without a network call.
            await mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                EnsureCurrent(operationGeneration, operationToken.Token);
                lock (generationGate)
                {
                    tokens = loaded;
                }
                state.RestoreProduct(new(loaded.UserId.ToString("D"), loaded.SessionId.ToString("D")));
                return true;
            }
            finally
            {
                mutationGate.Release();
            }
        }
        finally
        {
            refreshGate.Release();
        }
    }

    /// <summary>Return a fresh access token, restoring and refreshing when necessary.</summary>
    public async Task<string> GetValidAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Restore runs only when nothing is in memory; a false result means sign-in is needed.
        if (!HasSession && !await RestoreAsync(cancellationToken).ConfigureAwait(false))
        {
            throw new ProductOidcException("login_required", "Sign-in is required.");
        }
        var current = CurrentTokens();
        return NeedsRefresh(current) ? (await RefreshAsync(cancellationToken).ConfigureAwait(false)).AccessToken : current.AccessToken;
    }

    /// <summary>Refresh with a single-flight gate and discard stale requests/responses by generation.</summary>
    public async Task<OidcTokenSet> RefreshAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = CurrentTokens();
            // Checked again after the gate, so callers queued behind a refresh reuse its result
            // and only one network refresh happens.
            return NeedsRefresh(current) ? await RefreshCoreAsync(current, forceRefresh: false, cancellationToken).ConfigureAwait(false) : current;
        }
        finally
        {
            refreshGate.Release();
        }
    }

    private async Task<OidcTokenSet> RefreshCoreAsync(OidcTokenSet current, bool forceRefresh, CancellationToken cancellationToken)
    {
        // The linked token cancels the network call if the generation retires mid-refresh.
        var (operationGeneration, operationToken) = CaptureGeneration(cancellationToken);
        using var _ = operationToken;
        var result = await protocol.RefreshAsync(current.RefreshToken, operationToken.Token).ConfigureAwait(false);
        if (result.IsError)
        {
            // Only invalid_grant drops the local session, and only if the captured generation is
            // still current; other errors leave the session in place.
            if (string.Equals(result.Error, "invalid_grant", StringComparison.Ordinal))
            {
                await InvalidateLocalSessionAsync(operationGeneration).ConfigureAwait(false);
            }
            // A blank server error becomes token_refresh_failed.
            var error = string.IsNullOrWhiteSpace(result.Error) ? "token_refresh_failed" : result.Error;
            throw new ProductOidcException(error, $"Token refresh failed ({error}).");
        }
        // A new access token is mandatory; refresh and identity tokens are kept from the current
        // set when the response omits them, and the user and session ids carry over.
        var next = current with
        {
            AccessToken = RequireToken(result.AccessToken, "access token"),
            RefreshToken = string.IsNullOrWhiteSpace(result.RefreshToken) ? current.RefreshToken : result.RefreshToken,
            IdentityToken = string.IsNullOrWhiteSpace(result.IdentityToken) ? current.IdentityToken : result.IdentityToken,
            AccessTokenExpiresUtc = result.AccessTokenExpiration
        };
        await mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Same two-stage check as sign-in: before the save, then again under the lock before
            // publishing.
            EnsureCurrent(operationGeneration, operationToken.Token);
            await tokenStore.SaveAsync(next, cancellationToken).ConfigureAwait(false);
            lock (generationGate)
            {
                if (generation != operationGeneration || operationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException("The refreshed session became stale.");
                }
                tokens = next;
            }
            return next;
        }
        finally
        {
            mutationGate.Release();
        }
    }

    internal async Task<AuthorizedRequestLease> BeginAuthorizedRequestAsync(CancellationToken cancellationToken)
    {
        // May restore or refresh before the token is captured.
        var accessToken = await GetValidAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        lock (generationGate)
        {
            var current = tokens ?? throw new ProductOidcException("login_required", "Sign-in is required.");
            // If a concurrent refresh or sign-in swapped tokens in between, the request is refused
            // rather than sent with a token from outside the captured generation.
            if (!string.Equals(current.AccessToken, accessToken, StringComparison.Ordinal))
            {
                throw new OperationCanceledException("The access token changed before the request started.");
            }
            // The linked source cancels the request on sign-out; the caller owns the lease and
            // disposes it.
            return new(accessToken, current.UserId, current.SessionId, options.ProductId, generation,
                CancellationTokenSource.CreateLinkedTokenSource(generationCancellation.Token, cancellationToken));
        }
    }

    /// <summary>
    /// After a response is read, rejects it if the generation or user and session ids no longer
    /// match the lease.
    /// </summary>
    internal void ValidateAuthorizedResponse(AuthorizedRequestLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);
        lease.Token.ThrowIfCancellationRequested();
        lock (generationGate)
        {
            if (generation != lease.Generation || tokens is null || tokens.UserId != lease.UserId || tokens.SessionId != lease.SessionId)
            {
                throw new OperationCanceledException("The product session changed while reading the response.");
            }
        }
    }

    /// <summary>Bind a product response operation to the current session generation.</summary>
    public ProductSessionOperation BeginOperation(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        lock (generationGate)
        {
            var current = tokens ?? throw new ProductOidcException("login_required", "Sign-in is required.");
            // Same binding as an authorized request, without an access token; the caller disposes
            // the operation.
            return new(current.UserId, current.SessionId, options.ProductId, generation,
                CancellationTokenSource.CreateLinkedTokenSource(generationCancellation.Token, cancellationToken));
        }
    }

    /// <summary>Throw if logout or account switch changed the generation-bound identity.</summary>
    public void ValidateOperation(ProductSessionOperation operation)
    {
        // Cancellation is checked first, then generation and identity are compared under the lock.
        ArgumentNullException.ThrowIfNull(operation);
        operation.Token.ThrowIfCancellationRequested();
        lock (generationGate)
        {
            if (generation != operation.Generation || tokens is null || tokens.UserId != operation.UserId || tokens.SessionId != operation.SessionId)
            {
                throw new OperationCanceledException("The product session changed during the operation.");
            }
        }
    }

    /// <summary>Clear local state first, then perform best effort token revocation.</summary>
    public Task SignOutAsync(CancellationToken cancellationToken = default) => SignOutWithLocalCleanupAsync(null, cancellationToken);

    /// <summary>
    /// Clear all product-owned local state before revocation and serialize a host's private cleanup.
    /// Cleanup receives the former product identity and runs while the session lock remains held.
    /// </summary>
    public async Task SignOutWithLocalCleanupAsync(
        Func<SessionIdentity?, CancellationToken, Task>? localCleanup, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        var localFailures = new List<Exception>();
        OidcTokenSet? previous;
        SessionIdentity? previousIdentity;
        Task mutationDrain;
        // Snapshot, start the wait on mutationGate, advance generation, swap and cancel the old
        // source and clear tokens in one lock, so no operation sees a partly retired session.
        lock (generationGate)
        {
            previous = tokens;
            previousIdentity = previous is null ? null : new(previous.UserId.ToString("D"), previous.SessionId.ToString("D"));
            // Started, not awaited, inside the lock; it is awaited after state.SignOut.
            mutationDrain = mutationGate.WaitAsync(CancellationToken.None);
            generation = checked(generation + 1);
            var retired = generationCancellation;
            generationCancellation = new();
            tokens = null;
            // Failures are collected instead of thrown, so the rest of the local cleanup still
            // runs.
            try { retired.Cancel(); } catch (Exception exception) { localFailures.Add(exception); }
            try { retired.Dispose(); } catch (Exception exception) { localFailures.Add(exception); }
        }
        try { state.SignOut(); } catch (Exception exception) { localFailures.Add(exception); }
        // Waits for any save in progress; that save then fails its generation check, and the clear
        // below removes what it wrote.
        await mutationDrain.ConfigureAwait(false);
        try
        {
            // CancellationToken.None keeps caller cancellation from skipping local cleanup.
            try { await tokenStore.ClearAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception exception) { localFailures.Add(exception); }
            if (localCleanup is not null)
            {
                // The host cleanup gets the former identity (null when there was no session) while
                // mutationGate is still held.
                try { await localCleanup(previousIdentity, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception exception) { localFailures.Add(exception); }
            }
        }
        finally
        {
            mutationGate.Release();
        }

        // Local failures come first, then any revocation failure.
        var failures = new List<Exception>(localFailures);
        // Revocation is attempted only when a session existed, posting the old access token to the
        // logout path under the authority base.
        if (previous is not null)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, "v1/session/logout");
                request.Headers.Authorization = new("Bearer", previous.AccessToken);
                using var response = await apiHttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // 401 counts as already revoked, so it is not reported.
                if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.Unauthorized)
                {
                    failures.Add(new HttpRequestException("The remote product session could not be revoked.", null, response.StatusCode));
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Both catch clauses record the exception, so even caller cancellation is reported
                // after local cleanup is done.
                failures.Add(exception);
            }
            catch (OperationCanceledException exception)
            {
                failures.Add(exception);
            }
        }
        ThrowFailures(failures);
    }

    /// <summary>
    /// None returns; one is rethrown with its original stack through ExceptionDispatchInfo; several
    /// become an AggregateException.
    /// </summary>
    private static void ThrowFailures(List<Exception> failures)
    {
        if (failures.Count == 0)
        {
            return;
        }
        if (failures.Count == 1)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failures[0]).Throw();
        }
        throw new AggregateException("Product sign-out encountered one or more failures.", failures);
    }

    /// <summary>
    /// Needs an authenticated principal with sub, session_id and product_id as non-empty GUIDs, and
    /// client_id and product_code equal to options (ordinal); ids come back in "D" format.
    /// </summary>
    private SessionIdentity ValidateIdentity(ClaimsPrincipal? principal)
    {
        if (principal?.Identity?.IsAuthenticated != true)
        {
            throw new ProductOidcException("invalid_identity", "The identity token has no authenticated principal.");
        }
        var userId = RequiredGuidClaim(principal, "sub");
        var sessionId = RequiredGuidClaim(principal, "session_id");
        var productId = RequiredGuidClaim(principal, "product_id");
        var clientId = RequiredClaim(principal, "client_id");
        var productCode = RequiredClaim(principal, "product_code");
        if (productId != options.ProductId || !string.Equals(clientId, options.ClientId, StringComparison.Ordinal)
            || !string.Equals(productCode, options.ProductCode, StringComparison.Ordinal))
        {
            throw new ProductOidcException("product_context_mismatch", "The identity belongs to a different product or client.");
        }
        return new(userId.ToString("D"), sessionId.ToString("D"));
    }

    /// <summary>
    /// Throws on any blank token; Guid.Parse reads back the "D" strings ValidateIdentity produced.
    /// </summary>
    private static OidcTokenSet CreateTokenSet(string access, string refresh, string identity, DateTimeOffset expires, SessionIdentity session) =>
        new(RequireToken(access, "access token"), RequireToken(refresh, "refresh token"), RequireToken(identity, "identity token"),
            expires, Guid.Parse(session.UserId), Guid.Parse(session.SessionId));

    /// <summary>
    /// Repeated claims with one value are accepted: two "sub" claims both "x" give one value, while
    /// "x" and "y" give two and throw as ambiguous.
    /// </summary>
    private static string RequiredClaim(ClaimsPrincipal principal, string type)
    {
        var values = principal.Claims.Where(x => string.Equals(x.Type, type, StringComparison.Ordinal)).Select(x => x.Value)
            .Distinct(StringComparer.Ordinal).ToArray();
        if (values.Length != 1 || string.IsNullOrWhiteSpace(values[0]))
        {
            throw new ProductOidcException("invalid_identity", $"Identity claim '{type}' is missing or ambiguous.");
        }
        return values[0];
    }

    /// <summary>
    /// Claims that are not GUIDs or are Guid.Empty are rejected.
    /// </summary>
    private static Guid RequiredGuidClaim(ClaimsPrincipal principal, string type)
    {
        if (!Guid.TryParse(RequiredClaim(principal, type), out var value) || value == Guid.Empty)
        {
            throw new ProductOidcException("invalid_identity", $"Identity claim '{type}' is invalid.");
        }
        return value;
    }

    private static string RequireToken(string token, string name) =>
        string.IsNullOrWhiteSpace(token) ? throw new ProductOidcException("invalid_token_response", $"The {name} is missing.") : token;

    private static void ValidateStoredTokens(OidcTokenSet value)
    {
        if (string.IsNullOrWhiteSpace(value.AccessToken) || string.IsNullOrWhiteSpace(value.RefreshToken)
            || string.IsNullOrWhiteSpace(value.IdentityToken) || value.UserId == Guid.Empty || value.SessionId == Guid.Empty)
        {
            throw new InvalidDataException("Stored token binding is invalid.");
        }
    }

    /// <summary>
    /// The state's product id must parse as the options' GUID, and client id and environment must
    /// match exactly.
    /// </summary>
    private void ValidateStateProduct()
    {
        if (!Guid.TryParse(state.Product.ProductId, out var expected) || expected != options.ProductId
            || !string.Equals(state.Product.ClientId, options.ClientId, StringComparison.Ordinal)
            || !string.Equals(state.Product.Environment, options.Environment, StringComparison.Ordinal))
        {
            throw new ArgumentException("ProductClientState and OIDC options must describe the same product context.", nameof(state));
        }
    }

    /// <summary>
    /// With a five-minute RefreshBeforeExpiry, a token expiring in four minutes gives expiry &lt;=
    /// now + 5 min, so it refreshes early.
    /// </summary>
    private bool NeedsRefresh(OidcTokenSet value) => value.AccessTokenExpiresUtc <= clock.GetUtcNow().Add(options.RefreshBeforeExpiry);

    private OidcTokenSet CurrentTokens()
    {
        lock (generationGate)
        {
            return tokens ?? throw new ProductOidcException("login_required", "Sign-in is required.");
        }
    }

    /// <summary>
    /// The source cancels when either the caller's token or the current generation source fires;
    /// the caller disposes it.
    /// </summary>
    private (long Generation, CancellationTokenSource Token) CaptureGeneration(CancellationToken cancellationToken)
    {
        lock (generationGate)
        {
            return (generation, CancellationTokenSource.CreateLinkedTokenSource(generationCancellation.Token, cancellationToken));
        }
    }

    private void EnsureCurrent(long expected, CancellationToken cancellationToken)
    {
        // Caller or generation cancellation is reported before the generation is compared.
        cancellationToken.ThrowIfCancellationRequested();
        lock (generationGate)
        {
            if (generation != expected)
            {
                throw new OperationCanceledException("The session generation changed.");
            }
        }
    }

    /// <summary>
    /// Does nothing if the generation already moved, so a refresh failure from an old session
    /// cannot sign out a newer one.
    /// </summary>
    private async Task InvalidateLocalSessionAsync(long expectedGeneration)
    {
        await mutationGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            lock (generationGate)
            {
                if (generation != expectedGeneration)
                {
                    return;
                }
                generation = checked(generation + 1);
                generationCancellation.Cancel();
                generationCancellation.Dispose();
                generationCancellation = new();
                tokens = null;
            }
            state.SignOut();
            await tokenStore.ClearAsync(CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            mutationGate.Release();
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(disposed, this);

    /// <summary>
    /// Advances generation unconditionally, then signs out state and clears the store under the
    /// caller's token.
    /// </summary>
    private async Task ClearLocalSessionAsync(CancellationToken cancellationToken)
    {
        await mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (generationGate)
            {
                generation = checked(generation + 1);
                generationCancellation.Cancel();
                generationCancellation.Dispose();
                generationCancellation = new();
                tokens = null;
            }
            state.SignOut();
            await tokenStore.ClearAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            mutationGate.Release();
        }
    }

    private static ProductOidcOptions Validate(ProductOidcOptions value)
    {
        ArgumentNullException.ThrowIfNull(value);
        value.Validate();
        return value;
    }

    /// <summary>
    /// The trailing slash makes relative paths like "v1/session/logout" append to the authority
    /// path instead of replacing its last segment.
    /// </summary>
    private static Uri AuthorityBase(ProductOidcOptions value)
    {
        value = Validate(value);
        return new Uri(value.Authority.AbsoluteUri.TrimEnd('/') + "/", UriKind.Absolute);
    }

    /// <summary>
    /// Later calls return at once; cancels the current generation source, then disposes the HTTP
    /// client and both gates.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        lock (generationGate)
        {
            generationCancellation.Cancel();
            generationCancellation.Dispose();
        }
        apiHttpClient.Dispose();
        mutationGate.Dispose();
        refreshGate.Dispose();
        await Task.CompletedTask.ConfigureAwait(false);
    }
}

/// <summary>Request cancellation scoped to a product session generation.</summary>
public sealed class ProductSessionOperation : IDisposable
{
    /// <summary>
    /// Linked source created by the session; Dispose releases it.
    /// </summary>
    private readonly CancellationTokenSource cancellation;

    public ProductSessionOperation(Guid userId, Guid sessionId, Guid productId, long generation, CancellationTokenSource cancellation)
    {
        UserId = userId;
        SessionId = sessionId;
        ProductId = productId;
        Generation = generation;
        this.cancellation = cancellation;
    }

    public Guid UserId { get; }
    public Guid SessionId { get; }
    public Guid ProductId { get; }
    /// <summary>
    /// Compared by ValidateOperation with the session's current generation.
    /// </summary>
    internal long Generation { get; }
    public CancellationToken Token => cancellation.Token;
    public void Dispose() => cancellation.Dispose();
}

/// <summary>
/// Carries the access token and identity captured by BeginAuthorizedRequestAsync, for
/// ValidateAuthorizedResponse to compare later.
/// </summary>
internal sealed class AuthorizedRequestLease : IDisposable
{
    private readonly CancellationTokenSource cancellation;

    public AuthorizedRequestLease(string accessToken, Guid userId, Guid sessionId, Guid productId, long generation,
        CancellationTokenSource cancellation)
    {
        AccessToken = accessToken;
        UserId = userId;
        SessionId = sessionId;
        ProductId = productId;
        Generation = generation;
        this.cancellation = cancellation;
    }

    public string AccessToken { get; }
    public Guid UserId { get; }
    public Guid SessionId { get; }
    public Guid ProductId { get; }
    public long Generation { get; }
    public CancellationToken Token => cancellation.Token;
    public void Dispose() => cancellation.Dispose();
}
