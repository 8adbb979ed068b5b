/*
 * Manages a product membership on a Windows client. It ties together the sign-in session, a cached
 * offline licence, device authorization and a feature gate, and keeps the gate in step with
 * licence state. CreateAsync reads or fetches licence keys, wires up the state, session, token
 * store, device identity and device licence client, and restores any saved session before
 * returning the runtime. Public operations are serialized by operationGate. API calls go through
 * WithSessionRetryAsync and TryReadAsync, and most operations end in RefreshGate. Idempotency keys
 * and order ids are kept in the protected store under a per-user scope. A revoked device is
 * latched in an int flag, so the gate stays shut for the rest of the process.
 */
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AccountPlatform.Client.Core;
using AccountPlatform.Client.Http;
using AccountPlatform.Client.Security;
using AccountPlatform.Client.Windows;
using App.Text;
using Duende.IdentityModel.OidcClient.Browser;

namespace Lanlemex.Membership;

public sealed partial class MembershipRuntime : IAsyncDisposable
{
    private const string PhoneLabelSlot = "account-phone-label";

    /// <summary>
    /// These product values are read from MembershipProfile.Current on every access; nothing is
    /// cached here.
    /// </summary>
    public static Guid ProductId => MembershipProfile.Current.Id;
    public static string ProductCode => MembershipProfile.Current.Code;
    public static string ClientId => MembershipProfile.Current.ClientId;
    private static string[] PaidFeatures => MembershipProfile.Current.Features;

    public static string ComputerName
    {
        get
        {
            // The machine name is trimmed first. An empty result falls back to a string-table
            // value, and a longer one is cut to 80 characters, so a 100-character name keeps only
            // its first 80.
            var name = Environment.MachineName.Trim();
            return name.Length == 0
                ? StringTable.GetString88()
                : name[..Math.Min(name.Length, 80)];
        }
    }
    public static bool IsRequested => true;
    /// <summary>
    /// True only when the assembly embeds the manifest resource that LoadProductionConfiguration
    /// reads.
    /// </summary>
    public static bool HasProductionConfiguration => typeof(MembershipRuntime).Assembly
        .GetManifestResourceInfo(StringTable.GetString89()) is not null;
    /// <summary>
    /// Because this is false, CreateAsync always calls LoadProductionConfiguration. That call
    /// either returns a value or throws, so the TestAuthority and LoadLicenseKeysAsync branches are
    /// not taken while it stays false.
    /// </summary>
    public static bool IsTestMode => false;

    /// <summary>
    /// Latched to <c>1</c> once this device has been revoked locally; while set,
    /// <see cref="RefreshGate"/> reports no feature as allowed.
    /// </summary>
    private int deviceRevoked;

    /// <summary>
    /// Set when this computer was displaced by another one; read and cleared by
    /// <see cref="TakeDisplacedByAnotherComputer"/>.
    /// </summary>
    private int displacedByAnotherComputer;

    /// <summary>
    /// The atomic exchange returns true once per displacement and clears the flag in the same step.
    /// A second call returns false until AuthorizeDeviceLenientAsync sets the flag again.
    /// </summary>
    public bool TakeDisplacedByAnotherComputer() => Interlocked.Exchange(ref displacedByAnotherComputer, 0) == 1;

    private readonly ProductOidcSession session;
    private readonly WindowsDeviceIdentity identity;
    private readonly WindowsProtectedStore storage;
    /// <summary>
    /// Held by each public operation for its whole run, so sign-in, restore, purchase and sync
    /// steps never interleave.
    /// </summary>
    private readonly SemaphoreSlim operationGate = new(1, 1);
    /// <summary>
    /// Serializes the read-or-mint step in LoadOrCreateKeyAsync, so concurrent callers for one slot
    /// end up with the same stored key rather than two minted ones.
    /// </summary>
    private readonly SemaphoreSlim keyGate = new(1, 1);
    /// <summary>
    /// Captured at construction and used as the display name when sign-in or entitlement sync
    /// authorizes this device automatically.
    /// </summary>
    private string computerName = ComputerName;

    private MembershipRuntime(MutableProductFeatureGate featureGate, ProductClientState state,
                              ProductOidcSession session, ProductApiClient api,
                              WindowsDeviceIdentity identity, WindowsDeviceLicenseClient devices,
                              WindowsProtectedStore storage)
    {
        FeatureGate = featureGate;
        State = state;
        this.session = session;
        Api = api;
        this.identity = identity;
        Devices = devices;
        this.storage = storage;
        // Every state change recomputes the feature gate. DisposeAsync removes this handler again.
        state.StateChanged += OnStateChanged;
    }

    /// <summary>
    /// Uses a protected store with no namespace argument.
    /// </summary>
    private MembershipRuntime(MutableProductFeatureGate featureGate, ProductClientState state,
                              ProductOidcSession session, ProductApiClient api,
                              WindowsDeviceIdentity identity, WindowsDeviceLicenseClient devices)
        : this(featureGate, state, session, api, identity, devices, new WindowsProtectedStore())
    { }

    public MutableProductFeatureGate FeatureGate { get; }
    public ProductClientState State { get; }
    public ProductApiClient Api { get; }
    public WindowsDeviceLicenseClient Devices { get; }
    public bool IsSignedIn => session.HasSession;

    /// <summary>
    /// Set when the server refused to authorize this computer with a client error.
    /// </summary>
    public string? AuthorizationFailureMessage { get; private set; }

    /// <summary>
    /// Uses the default browser, because no browser factory is passed.
    /// </summary>
    public static Task<MembershipRuntime> CreateAsync(MutableProductFeatureGate? featureGate = null, CancellationToken cancellationToken = default) =>
        CreateAsync(featureGate, browserFactory: null, cancellationToken);

    public static async Task<MembershipRuntime> CreateAsync(MutableProductFeatureGate? featureGate,
                                                              Func<Uri, IBrowser>? browserFactory,
                                                              CancellationToken cancellationToken = default)
    {
        // With a configuration, the authority, client id, issuer and keys all come from it.
        // Without one, the test authority and fetched keys are used instead.
        var configured = IsTestMode ? null : LoadProductionConfiguration();
        var authority = configured is null ? TestAuthority() : new Uri(configured.Authority);
        var clientId = configured?.ClientId ?? ClientId;
        var environment = configured is null ? StringTable.GetString261() : StringTable.GetString157();
        var storageNamespace = IsTestMode ? Environment.GetEnvironmentVariable(StringTable.GetString262()) : null;
        var storage = new WindowsProtectedStore(storageNamespace);
        // Production keys come from the embedded configuration as they are; only the test path
        // fetches and caches them from the authority.
        var document = configured is null ? await LoadLicenseKeysAsync(authority, storage, cancellationToken).ConfigureAwait(false) : new LicenseKeyDocument(configured.Issuer, configured.Keys);
        
        // A blank issuer in the key document falls back to the authority's absolute URI.
        var issuer = string.IsNullOrWhiteSpace(document.Issuer) ? authority.AbsoluteUri : document.Issuer;
        // Only keys with the expected algorithm are kept, mapped from key id to PEM. ToDictionary
        // throws if two kept keys share an id.
        var keys = document.Keys.Where(key => string.Equals(key.Algorithm, StringTable.GetString204(), StringComparison.Ordinal)).ToDictionary(key => key.KeyId, key => key.PublicKeyPem, StringComparer.Ordinal);
        if (keys.Count == 0) throw new InvalidDataException(StringTable.GetString263());

        // The verifier checks offline licences against this issuer, client id, environment and key
        // set. The three string-table entries are passed alongside the paid features.
        var state = new ProductClientState(new ProductDefinition(
            new ProductContext(ProductId.ToString(StringTable.GetString96()), clientId, environment),
            [StringTable.GetString264(), StringTable.GetString265(), StringTable.GetString266()],
            PaidFeatures, false), new JwsOfflineLicenseVerifier(issuer, clientId, environment, keys));
        // A supplied browser factory gets the authority. Otherwise a system loopback browser is
        // used, and sign-in waits up to 15 minutes for the browser.
        var options = new ProductOidcOptions { Authority = authority, RedirectUri = new Uri(StringTable.GetString267()), ClientId = clientId, ProductId = ProductId, ProductCode = ProductCode, Environment = environment,
            Browser = browserFactory?.Invoke(authority) ?? new SystemLoopbackBrowser(), BrowserTimeout = TimeSpan.FromMinutes(15) };
        // Tokens are stored per environment, authority (without a trailing slash), product id and
        // client id.
        var store = new WindowsProductTokenStore(storage, options.Environment, authority.AbsoluteUri.TrimEnd('/'), ProductId.ToString(StringTable.GetString96()), clientId);
        var session = new ProductOidcSession(state, options, store);
        
        var identity = new WindowsDeviceIdentity(storage);
        var gate = featureGate ?? new MutableProductFeatureGate(null);
        // The device licence client shares the session, identity and store with this runtime.
        var runtime = new MembershipRuntime(gate, state, session, session.Api, identity, new WindowsDeviceLicenseClient(session, identity, storage), storage);
        // Dispose the half-constructed runtime before rethrowing a restore failure.
        try { await runtime.RestoreAsync(cancellationToken).ConfigureAwait(false); return runtime; }
        catch
        {
            await runtime.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async Task RestoreAsync(CancellationToken cancellationToken = default)
    {
        // Restoring holds the same gate as other operations, so it cannot overlap a purchase or
        // sync.
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await RestoreSessionAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { operationGate.Release(); }
    }

    public async Task SignInAsync(CancellationToken cancellationToken = default)
    {
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await session.SignInAsync(cancellationToken).ConfigureAwait(false);
            // The cached offline licence is restored before any network read, so the gate reflects
            // the saved ticket even if the entitlement fetch fails.
            await RestoreCachedLicenseAsync(cancellationToken).ConfigureAwait(false);
            // The entitlement is read without device authorization here. Authorization happens
            // just below, and only for an entitled account with at least one paid feature.
            var entitlement = await GetEntitlementLenientAsync(false, cancellationToken).ConfigureAwait(false);
            if (entitlement is not null && HasProductFeatures(entitlement))
            {
                // replaceRevokedDevice is true on sign-in, so a device revoked earlier may be
                // replaced.
                try { await AuthorizeDeviceLenientAsync(computerName, cancellationToken, true).ConfigureAwait(false); }
                catch (ProductApiException ex) when ((int)ex.StatusCode is >= 400 and < 500)
                {
                    // Client errors (4xx) are kept as a message rather than thrown, so sign-in
                    // still succeeds. That includes a replacement code rethrown after the device
                    // was revoked. Other errors propagate.
                    AuthorizationFailureMessage = string.Concat(ex.Message, StringTable.GetString286(), ex.Code, StringTable.GetString214());
                }
            }
        }
        finally { operationGate.Release(); }
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        // Features are revoked before anything else, so the gate is shut even if a later step
        // throws.
        FeatureGate.RevokeAll();
        // Scope throws without a session, so the stored slot is deleted only while one exists.
        // Delete errors are swallowed so sign-out continues.
        if (session.State.CurrentSession is not null) try { storage.Delete(Scope(), StringTable.GetString285()); } catch (Exception) { }
        await Devices.SignOutAsync(cancellationToken).ConfigureAwait(false);
        // Wait for any operation still in flight before returning.
        await operationGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        // The gate is released at once; it serves here only as a barrier for the operation in
        // flight.
        operationGate.Release();
    }

    public async Task<MembershipAuthorizationResult> ClaimTrialAndAuthorizeAsync(string displayName, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            // The operation's token is used for every step. session.ValidateOperation is called
            // after each step before its result is used.
            using var operation = session.BeginOperation(cancellationToken);
            // The installation id is stored under its purpose and subject pair, so a retried trial
            // claim sends the same value.
            var installationId = await LoadOrCreateKeyAsync(StringTable.GetString259(), StringTable.GetString260(), operation.Token).ConfigureAwait(false);
            var entitlement = await WithSessionRetryAsync(ct => Api.ClaimTrialAsync(installationId, ct), operation.Token).ConfigureAwait(false);
            session.ValidateOperation(operation);
            // The device is authorized under the caller's display name, and a revoked device may
            // be replaced.
            var device = await AuthorizeDeviceLenientAsync(displayName, operation.Token, true).ConfigureAwait(false);
            session.ValidateOperation(operation);
            RefreshGate();
            return new(entitlement, device);
        } finally { operationGate.Release(); }
    }

    public async Task<ProductOrderView> CreateOrderAsync(PlanView plan, bool acceptTerms, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Without accepted terms, nothing is read or created.
        if (!acceptTerms) throw new InvalidOperationException(StringTable.GetString271());
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            using var operation = session.BeginOperation(cancellationToken);
            IReadOnlyList<ProductOrderView>? orders = null;
            // A network failure while listing orders is tolerated. orders stays null, so no
            // existing order is reused and no stored order is matched.
            try { orders = await TryReadAsync(ct => Api.GetOrdersAsync(ct), operation.Token).ConfigureAwait(false); }
            catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken)) { }
            // The newest order that is still open for the same plan id and revision is returned
            // instead of creating a duplicate.
            var existing = orders?.Where(order => order.PlanId == plan.PlanId && order.PlanRevision == plan.Revision)
                .Where(order => !IsClosedOrder(order))
                .OrderByDescending(order => order.CreatedAtUtc).FirstOrDefault();
            if (existing is not null) return existing;
            // The key subject joins the plan id and revision with a separator. Revision 3 and
            // revision 4 of one plan therefore get separate keys and order slots.
            var idempotencyKey = $"{plan.PlanId.ToString(StringTable.GetString96())}{StringTable.GetString272()}{plan.Revision}";
            var key = await LoadOrCreateKeyAsync(StringTable.GetString273(), idempotencyKey, operation.Token).ConfigureAwait(false);
            var orderSlot = HashedSlot(idempotencyKey);
            // The stored order id is only matched against orders that were actually listed; if
            // listing failed, storedOrder stays null.
            var storedOrderId = await ReadStoredGuidAsync(orderSlot, cancellationToken).ConfigureAwait(false);
            var storedOrder = storedOrderId is { } existingOrderId ? orders?.FirstOrDefault(order => order.Id == existingOrderId) : null;
            if (storedOrder is not null && IsClosedOrder(storedOrder)) {
                // The previous order for this plan is closed: start a fresh idempotency lineage.
                var scope = Scope();
                // Both the idempotency key and the recorded order id are dropped. The key minted
                // next makes the server create a new order rather than return the closed one.
                storage.Delete(scope, KeySlot(StringTable.GetString273(), idempotencyKey));
                storage.Delete(scope, orderSlot);
                key = await LoadOrCreateKeyAsync(StringTable.GetString273(), idempotencyKey, operation.Token).ConfigureAwait(false);
            }

            var created = await WithSessionRetryAsync(ct => Api.CreateOrderAsync(plan.PlanId, plan.Revision, key, true, ct), operation.Token).ConfigureAwait(false);
            session.ValidateOperation(operation);
            // The created id is recorded, so a later call can find this order and notice once it
            // is closed.
            await WriteStoredGuidAsync(orderSlot, created.Id, operation.Token).ConfigureAwait(false);
            return created;
        } finally { operationGate.Release(); }
    }

    public async Task<MembershipAuthorizationResult> PayAndAuthorizeAsync(ProductOrderView order, string displayName, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            using var operation = session.BeginOperation(cancellationToken);
            // The payment key is tied to the order id, so repeating the payment for one order
            // reuses the same key.
            var paymentKey = await LoadOrCreateKeyAsync(StringTable.GetString280(), order.Id.ToString(StringTable.GetString96()), operation.Token).ConfigureAwait(false);
            await WithSessionRetryAsync(ct => Api.AcceptDevelopmentPaymentAsync(order.Id, paymentKey, ct), operation.Token).ConfigureAwait(false);
            // The order is polled for fulfillment. A status other than the expected one after
            // polling throws, and the message includes that status.
            var confirmedOrder = await WaitForFulfillmentAsync(order.Id, operation.Token).ConfigureAwait(false);
            if (!string.Equals(confirmedOrder.FulfillmentStatus, StringTable.GetString145(), StringComparison.Ordinal))
                throw new InvalidOperationException(string.Concat(StringTable.GetString281(), confirmedOrder.FulfillmentStatus, StringTable.GetString282()));
            session.ValidateOperation(operation);
            // Null here means there was no session or the read failed on the network. After a
            // payment, that is treated as an error.
            var entitlement = await GetEntitlementLenientAsync(false, operation.Token).ConfigureAwait(false)
                ?? throw new InvalidOperationException(StringTable.GetString283());
            var device = await AuthorizeDeviceLenientAsync(displayName, operation.Token, true).ConfigureAwait(false);
            session.ValidateOperation(operation);
            RefreshGate();
            return new(entitlement, device);
        } finally { operationGate.Release(); }
    }

    public Task<DeviceLicenseAcquisition> EnsureDeviceAuthorizationAsync(string displayName, CancellationToken cancellationToken = default) =>
        EnsureDeviceAuthorizationAsync(displayName, replaceRevokedDevice: false, cancellationToken);

    public async Task<DeviceLicenseAcquisition> EnsureDeviceAuthorizationAsync(string displayName, bool replaceRevokedDevice, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The display name is passed on, with the caller's choice about replacing a revoked
        // device.
        try { return await AuthorizeDeviceLenientAsync(displayName, cancellationToken, replaceRevokedDevice).ConfigureAwait(false); }
        finally { operationGate.Release(); }
    }

    public Task<ProductEntitlementView> SynchronizeAuthorizationAsync(CancellationToken cancellationToken = default) =>
        SynchronizeAuthorizationAsync(replaceRevokedDevice: false, cancellationToken);

    public async Task<ProductEntitlementView> SynchronizeAuthorizationAsync(bool replaceRevokedDevice, CancellationToken cancellationToken = default)
    {
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The result is null when there is no session or the read fails on the network; the ! only
        // silences the nullable warning.
        try { return (await GetEntitlementLenientAsync(true, cancellationToken, replaceRevokedDevice).ConfigureAwait(false))!; }
        finally { operationGate.Release(); }
    }

    public async Task CheckpointAsync(CancellationToken cancellationToken = default)
    {
        await operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            // Nothing is checked without a session and an offline licence.
            if (State.CurrentSession is null || State.Snapshot.OfflineLicense is null) return;
            // Cancellation by the caller rethrows. Any other failure latches the device as
            // revoked.
            try { await Devices.CheckpointAsync(cancellationToken).ConfigureAwait(false); } 
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; } 
            catch (Exception ex) {
                // Fail closed for the rest of this process.
                Interlocked.Exchange(ref deviceRevoked, 1);
                // Network failures are also recorded in the state before the gate is recomputed.
                if (IsNetworkFailure(ex, cancellationToken))
                    State.RecordNetworkFailure();
                RefreshGate();
            }
        } finally { operationGate.Release(); }
    }

    public async Task<ProductPaymentAttemptView> CreateCheckoutAsync(ProductOrderView order, CancellationToken cancellationToken = default)
    {
        using var operation = session.BeginOperation(cancellationToken);
        // The payment method depends on IsTestMode.
        var paymentMethod = IsTestMode ? StringTable.GetString268() : StringTable.GetString159();
        // The key is tied to the order id, so repeated checkouts for one order reuse the same
        // payment-attempt key.
        var idempotencyKey = await LoadOrCreateKeyAsync(StringTable.GetString269(), order.Id.ToString(StringTable.GetString96()), operation.Token).ConfigureAwait(false);
        var result = await WithSessionRetryAsync(ct => Api.CreatePaymentAttemptAsync(order.Id, paymentMethod, idempotencyKey, ct), operation.Token).ConfigureAwait(false);
        session.ValidateOperation(operation);
        return result;
    }

    public void RefreshGate()
    {
        // A latched revocation overrides every feature evaluation.
        if (Volatile.Read(ref deviceRevoked) != 0) {
            FeatureGate.RevokeAll();
            return;
        }
        var allowedFeatures = new List<string>();
        // The gate expires at the earliest limit among allowed features. For example, feature A
        // until 10:00, B until 12:00 and C with no limit give 10:00. If no allowed feature has a
        // limit, MaxValue is used.
        DateTimeOffset earliestEffectiveUntil = DateTimeOffset.MaxValue;
        foreach (var feature in PaidFeatures) {
            var evaluation = State.EvaluateFeature(feature);
            if (evaluation.IsAllowed) {
                allowedFeatures.Add(feature);
                if (evaluation.EffectiveUntil is { } until && until < earliestEffectiveUntil) {
                    earliestEffectiveUntil = until;
                }
            }
        }

        // An empty allowed list revokes everything rather than installing an empty set.
        if (allowedFeatures.Count == 0) {
            FeatureGate.RevokeAll();
        } else {
            FeatureGate.Replace(allowedFeatures, earliestEffectiveUntil);
        }
    }

    private void OnStateChanged(ProductStateSnapshot _) => RefreshGate();

    public async ValueTask DisposeAsync()
    {
        // The handler is removed first, so a late state change does not call RefreshGate on
        // disposed parts.
        State.StateChanged -= OnStateChanged;
        Devices.Dispose();
        identity.Dispose();
        operationGate.Dispose();
        keyGate.Dispose();
        await session.DisposeAsync().ConfigureAwait(false);
    }

    private async Task RestoreSessionAsync(CancellationToken cancellationToken)
    {
        bool restored;
        try { restored = await session.RestoreAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested && session.HasSession && IsNetworkFailure(ex, cancellationToken))
        {
            restored = true;
            State.RecordNetworkFailure();
        }
        if (!restored) {
            FeatureGate.RevokeAll();
            return;
        }
        // The cached licence is restored first, then the entitlement is fetched with device
        // authorization, then the gate is recomputed.
        await RestoreCachedLicenseAsync(cancellationToken).ConfigureAwait(false);
        await GetEntitlementLenientAsync(true, cancellationToken).ConfigureAwait(false);
        RefreshGate();
    }

    private async Task RestoreCachedLicenseAsync(CancellationToken cancellationToken)
    {
        // Without a session, features are revoked and the device client is not touched.
        if (!session.HasSession) {
            FeatureGate.RevokeAll();
            return;
        }
        try {
            // Network failures are recorded and swallowed; other errors propagate. The gate is
            // refreshed either way.
            try { await Devices.RestoreCachedLicenseAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken)) { State.RecordNetworkFailure(); }
        } finally { RefreshGate(); }
    }

    private async Task<ProductEntitlementView?> GetEntitlementLenientAsync(bool authorizeDevice, CancellationToken cancellationToken, bool replaceRevokedDevice = false)
    {
        if (!session.HasSession) {
            FeatureGate.RevokeAll();
            return null;
        }
        using var operation = session.BeginOperation(cancellationToken);
        try {
            // The cached ticket is captured before the fetch, so the version comparison uses the
            // pre-fetch ticket.
            var cachedLicense = State.Snapshot.OfflineLicense;
            var entitlement = await TryReadAsync(FetchEntitlementsAsync, operation.Token).ConfigureAwait(false);
            session.ValidateOperation(operation);
            // A newer entitlement supersedes the saved offline ticket.
            if (cachedLicense is not null && entitlement.Version > cachedLicense.EntitlementVersion)
                Devices.ClearCachedLicense();
            if (HasProductFeatures(entitlement))
            {
                // Device authorization runs only when requested. A 4xx refusal is stored as a
                // message instead of failing the read.
                if (authorizeDevice)
                    try { await AuthorizeDeviceLenientAsync(computerName, operation.Token, replaceRevokedDevice).ConfigureAwait(false); }
                    catch (ProductApiException apiEx) when ((int)apiEx.StatusCode is >= 400 and < 500) {
                        AuthorizationFailureMessage = string.Concat(apiEx.Message, StringTable.GetString286(), apiEx.Code, StringTable.GetString214());
                    }
            }
            else { Devices.ClearCachedLicense(); State.SetProductRestriction(true); RefreshGate(); }
            session.ValidateOperation(operation);
            RefreshGate(); 
            return entitlement;
        } catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken)) {
            State.RecordNetworkFailure(); RefreshGate(); return null;
        }
    }

    /// <summary>
    /// Passed as a method group to TryReadAsync, so each attempt gets its own time-limited token.
    /// </summary>
    private Task<ProductEntitlementView> FetchEntitlementsAsync(CancellationToken cancellationToken) => Api.GetEntitlementsAsync(cancellationToken);

    /// <summary>
    /// Authorizes this computer. A licence that arrives but is not applied is an error; a code
    /// saying another computer took this device's place revokes it here and records the
    /// displacement before the error goes on to the caller.
    /// </summary>
    private async Task<DeviceLicenseAcquisition> AuthorizeDeviceLenientAsync(string displayName, CancellationToken cancellationToken, bool replaceRevokedDevice)
    {
        try
        {
            // Each authorization attempt goes through the token-refresh retry.
            var acquisition = await WithSessionRetryAsync(ct => Devices.EnsureAuthorizedAsync(displayName, replaceRevokedDevice, ct), cancellationToken).ConfigureAwait(false);
            // RequireApplied throws InvalidDataException, which is not a ProductApiException, so
            // the replacement handler below does not catch it.
            RequireApplied(acquisition);
            RefreshGate();
            return acquisition;
        }
        catch (ProductApiException ex) when (IsReplacementCode(ex.Code))
        {
            // The displacement flag is set before RevokeDevice runs, so a caller that catches the
            // error can already read it.
            Interlocked.Exchange(ref displacedByAnotherComputer, 1);
            RevokeDevice();
            throw;
        }
    }

    /// <summary>
    /// Runs a call that carries an idempotency key or is otherwise safe to repeat: a refused access
    /// token is refreshed and the call made once more.
    /// </summary>
    private async Task<T> WithSessionRetryAsync<T>(Func<CancellationToken, Task<T>> call, CancellationToken cancellationToken)
    {
        // Each TryReadAsync already retries one network failure. The worst case is four calls: two
        // attempts, a refresh, then two more attempts.
        try { return await TryReadAsync(call, cancellationToken).ConfigureAwait(false); }
        catch (ProductApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // A failed refresh propagates, and the call is not tried again.
            await session.RefreshAsync(cancellationToken).ConfigureAwait(false);
            return await TryReadAsync(call, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Each attempt has its own time limit; a network failure of the first attempt is tried once
    /// more, a second one goes to the caller.
    /// </summary>
    private static async Task<T> TryReadAsync<T>(Func<CancellationToken, Task<T>> read, CancellationToken cancellationToken)
    {
        // On attempt 0, a network failure is swallowed and the loop goes on. On attempt 1, any
        // failure reaches the caller.
        for (var attempt = 0; ; attempt++)
        {
            // Each attempt gets a fresh linked source with a 20-second limit, disposed when the
            // attempt ends.
            using var source = CreateAttemptSource(cancellationToken);
            try { return await read(source.Token).ConfigureAwait(false); }
            catch (Exception ex) when (attempt == 0 && IsNetworkFailure(ex, cancellationToken)) { }
        }
    }

    private static void RequireApplied(DeviceLicenseAcquisition acquisition)
    {
        // The exception message includes the failure reported by the apply result.
        if (!acquisition.ApplyResult.Applied) throw new InvalidDataException($"{StringTable.GetString90()}{acquisition.ApplyResult.Failure}{StringTable.GetString91()}");
    }

    /// <summary>
    /// Either of the two codes means another computer displaced this one; the comparison is
    /// ordinal.
    /// </summary>
    private static bool IsReplacementCode(string? code) =>
        string.Equals(code, StringTable.GetString92(), StringComparison.Ordinal) || string.Equals(code, StringTable.GetString93(), StringComparison.Ordinal);

    private static bool IsEntitledStatus(CommercialEntitlementStatus status) =>
        status is CommercialEntitlementStatus.Trial or CommercialEntitlementStatus.Active or CommercialEntitlementStatus.GracePeriod;

    /// <summary>
    /// Both conditions are needed: an entitled status, and at least one feature code that matches a
    /// paid feature exactly.
    /// </summary>
    private static bool HasProductFeatures(ProductEntitlementView entitlement) =>
        IsEntitledStatus(entitlement.Status) && entitlement.FeatureCodes.Any(code => PaidFeatures.Contains(code, StringComparer.Ordinal));

    private void RevokeDevice()
    {
        // The flag is latched before RefreshGate runs, so the recompute revokes everything.
        Devices.ClearCachedLicense();
        Interlocked.Exchange(ref deviceRevoked, 1);
        State.SetProductRestriction(true);
        RefreshGate();
    }

    private async Task<ProductOrderView> WaitForFulfillmentAsync(Guid orderId, CancellationToken cancellationToken)
    {
        // One read, then up to four more reads 250 ms apart, so about one second of delay at most.
        var order = await TryReadAsync(ct => Api.GetOrderAsync(orderId, ct), cancellationToken).ConfigureAwait(false);
        for (var attempt = 0; attempt < 4 && !string.Equals(order.FulfillmentStatus, StringTable.GetString145(), StringComparison.Ordinal); attempt++)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
            order = await TryReadAsync(ct => Api.GetOrderAsync(orderId, ct), cancellationToken).ConfigureAwait(false);
        }
        // The last order read is returned whatever its status; the caller decides whether it is
        // fulfilled.
        return order;
    }

    /// <summary>
    /// Reads the key stored for <paramref name="purpose"/> and <paramref name="subject"/> in this
    /// account's scope, or mints and stores a new one, so retries reuse the same value.
    /// </summary>
    private async Task<string> LoadOrCreateKeyAsync(string purpose, string subject, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(purpose);
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);
        await keyGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            var scope = Scope();
            var slot = KeySlot(purpose, subject);
            // The stored bytes are zeroed in the finally block, whether or not they parse.
            var existing = await storage.ReadAsync(scope, slot, cancellationToken).ConfigureAwait(false);
            if (existing is not null) {
                try {
                    var text = Encoding.UTF8.GetString(existing).Trim();
                    // Only text that parses in the exact GUID format is reused.
                    if (Guid.TryParseExact(text, StringTable.GetString167(), out _)) return text;
                }
                finally { CryptographicOperations.ZeroMemory(existing); }
                // A stored value that cannot be parsed is deleted and replaced by a new key.
                storage.Delete(scope, slot);
            }

            var minted = Guid.NewGuid().ToString(StringTable.GetString167());
            var bytes = Encoding.UTF8.GetBytes(minted);
            // The new key's bytes are zeroed after writing, even if the write fails.
            try { await storage.WriteAsync(scope, slot, bytes, cancellationToken).ConfigureAwait(false); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
            return minted;
        } finally { keyGate.Release(); }
    }

    public async Task<MembershipAttestation?> AttestAsync(byte[] challenge, CancellationToken cancellationToken)
    {
        // Without a session, or without a stored value in the slot, no attestation is made.
        if (session.State.CurrentSession is null) return null;
        var scope = Scope();
        var stored = await storage.ReadAsync(scope, StringTable.GetString257(), cancellationToken).ConfigureAwait(false);
        if (stored is null) return null;
        try {
            // The device identity is fetched or created in this account's scope before the
            // challenge is signed.
            var device = await identity.GetOrCreateAsync(scope, cancellationToken).ConfigureAwait(false);
            var signature = await identity.SignChallengeAsync(scope, challenge, cancellationToken).ConfigureAwait(false);
            // The stored bytes are decoded into the result before the finally block zeroes them.
            return new MembershipAttestation(Encoding.UTF8.GetString(stored), device.InstallationId, device.PublicKeyPem, device.PublicKeyThumbprint, signature);
        } finally { CryptographicOperations.ZeroMemory(stored); }
    }

    public async Task<string?> ReadPhoneLabelAsync(CancellationToken cancellationToken)
    {
        if (session.State.CurrentSession is null) return null;
        // This is the same slot that SignOutAsync deletes.
        var raw = await storage.ReadAsync(Scope(), StringTable.GetString285(), cancellationToken).ConfigureAwait(false);
        return raw is null ? null : Encoding.UTF8.GetString(raw);
    }

    public async Task WritePhoneLabelAsync(string label, CancellationToken cancellationToken)
    {
        // Without a session, the label is silently not written.
        if (session.State.CurrentSession is null) return;
        await storage.WriteAsync(Scope(), StringTable.GetString285(), Encoding.UTF8.GetBytes(label), cancellationToken).ConfigureAwait(false);
    }

    private CredentialScope Scope() {
        // Without a current session, a ProductOidcException is thrown. Stored keys are therefore
        // always per user.
        var identity = session.State.CurrentSession ?? throw new ProductOidcException(StringTable.GetString94(), StringTable.GetString95());
        return new(session.Options.Environment, session.Options.Authority.AbsoluteUri.TrimEnd('/'), ProductId.ToString(StringTable.GetString96()), session.Options.ClientId, identity.UserId);
    }

    private static string KeySlot(string purpose, string subject)
    {
        // The subject is hashed with SHA-256 into 64 lowercase hex characters, while the purpose
        // stays readable in the slot name.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(subject))).ToLowerInvariant();
        return StringTable.GetString97() + purpose + StringTable.GetString98() + hash;
    }

    private static string HashedSlot(string value) =>
        StringTable.GetString99() + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    private async Task<Guid?> ReadStoredGuidAsync(string slot, CancellationToken cancellationToken)
    {
        var raw = await storage.ReadAsync(Scope(), slot, cancellationToken).ConfigureAwait(false);
        if (raw is null) return null;
        // Text that does not parse, or Guid.Empty, counts as nothing stored.
        try { return Guid.TryParse(Encoding.UTF8.GetString(raw).Trim(), out var parsed) && parsed != Guid.Empty ? parsed : null; }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    private async Task WriteStoredGuidAsync(string slot, Guid value, CancellationToken cancellationToken)
    {
        // The value is written in the same GUID format used for product ids, and the bytes are
        // zeroed afterwards.
        var bytes = Encoding.UTF8.GetBytes(value.ToString(StringTable.GetString96()));
        try { await storage.WriteAsync(Scope(), slot, bytes, cancellationToken).ConfigureAwait(false); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private static bool IsClosedOrder(ProductOrderView order) =>
        string.Equals(order.Status, StringTable.GetString100(), StringComparison.Ordinal) ||
        string.Equals(order.Status, StringTable.GetString101(), StringComparison.Ordinal) ||
        string.Equals(order.Status, StringTable.GetString102(), StringComparison.Ordinal);

    private static CancellationTokenSource CreateAttemptSource(CancellationToken cancellationToken, TimeSpan? timeout = null)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Without a timeout argument, each attempt is cut off after 20 seconds. The caller
        // disposes the source.
        source.CancelAfter(timeout ?? TimeSpan.FromSeconds(20));
        return source;
    }

    private static bool IsNetworkFailure(Exception ex, CancellationToken cancellationToken)
    {
        // Once the caller has cancelled, nothing counts as a network failure, so cancellation
        // always propagates.
        if (cancellationToken.IsCancellationRequested) return false;
        return ex switch {
            HttpRequestException => true,
            TimeoutException => true,
            TaskCanceledException => true,
            ProductApiException api => (int)api.StatusCode is >= 500 or 408 or 425 or 429,
            ProductOidcException oidc => oidc.Code == StringTable.GetString34() || oidc.Code == StringTable.GetString33() ||
                                         oidc.Code == StringTable.GetString32() || oidc.Code == StringTable.GetString103(),
            _ => ex.InnerException is not null && IsNetworkFailure(ex.InnerException, cancellationToken),
        };
    }

    private static ProductionMembershipConfiguration LoadProductionConfiguration()
    {
        using var stream = typeof(MembershipRuntime).Assembly.GetManifestResourceStream(StringTable.GetString89());
        // A missing resource throws, so production runs cannot start without the embedded
        // configuration.
        if (stream is null) throw new InvalidOperationException(StringTable.GetString104());
        var configuration = JsonSerializer.Deserialize<ProductionMembershipConfiguration>(stream) ?? throw new InvalidDataException(StringTable.GetString105());
        // Any mismatch rejects the configuration. That covers the product id or code, a client id
        // suffix, an authority that is not absolute https or is loopback, an issuer differing from
        // the authority (ignoring a trailing slash, case-sensitive), an empty key list, and any
        // key with a flagged id prefix, another algorithm or a flagged PEM fragment.
        if (configuration.ProductId != ProductId ||
            configuration.ProductCode != ProductCode ||
            configuration.ClientId.EndsWith(StringTable.GetString106(), StringComparison.Ordinal) ||
            !Uri.TryCreate(configuration.Authority, UriKind.Absolute, out var authority) ||
            authority.Scheme != Uri.UriSchemeHttps ||
            authority.IsLoopback ||
            configuration.Issuer.TrimEnd('/') != authority.AbsoluteUri.TrimEnd('/') ||
            configuration.Keys.Count == 0 ||
            configuration.Keys.Any(key => key.KeyId.StartsWith(StringTable.GetString255(), StringComparison.Ordinal) || key.Algorithm != StringTable.GetString204() || key.PublicKeyPem.Contains(StringTable.GetString256(), StringComparison.Ordinal)))
            throw new InvalidDataException(StringTable.GetString107());
        return configuration;
    }

    private static Uri TestAuthority()
    {
        if (!IsTestMode) throw new InvalidOperationException(StringTable.GetString108());
        // The environment variable is used if it is set, otherwise a string-table default. Either
        // way it must be an absolute http loopback URI.
        var value = Environment.GetEnvironmentVariable(StringTable.GetString109()) ?? StringTable.GetString110();
        if (!Uri.TryCreate(value, UriKind.Absolute, out var authority) || authority.Scheme != Uri.UriSchemeHttp || !authority.IsLoopback) throw new InvalidOperationException(StringTable.GetString111());
        return authority;
    }

    private static async Task<LicenseKeyDocument> LoadLicenseKeysAsync(Uri authority, WindowsProtectedStore storage, CancellationToken cancellationToken)
    {
        // The key cache uses a fixed scope with no real user, so the keys are shared across
        // accounts.
        var scope = new CredentialScope(StringTable.GetString261(), authority.AbsoluteUri.TrimEnd('/'), ProductId.ToString(StringTable.GetString96()), ClientId, StringTable.GetString277());
        var cached = await LoadCachedLicenseKeysAsync(storage, scope, cancellationToken).ConfigureAwait(false);
        try
        {
            // The key fetch is bounded by an 8-second client timeout.
            using var client = new HttpClient { BaseAddress = authority, Timeout = TimeSpan.FromSeconds(8) };
            var document = await client.GetFromJsonAsync<LicenseKeyDocument>(StringTable.GetString278(), cancellationToken).ConfigureAwait(false);
            // A fetched document that fails validation throws InvalidDataException. This is not
            // caught below, so the cache is not used in that case.
            ValidateLicenseKeyDocument(document, authority);
            // Store the union of the fresh and previously cached keys, fresh keys winning.
            var union = MergeLicenseKeys(document!, cached);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(union);
            try { await storage.WriteAsync(scope, StringTable.GetString279(), bytes, cancellationToken).ConfigureAwait(false); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
            return union;
        }
        catch (HttpRequestException) when (cached is not null) { ValidateLicenseKeyDocument(cached, authority); return cached; }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested && cached is not null) { ValidateLicenseKeyDocument(cached, authority); return cached; }
    }

    private static async Task<LicenseKeyDocument?> LoadCachedLicenseKeysAsync(WindowsProtectedStore storage, CredentialScope scope, CancellationToken cancellationToken)
    {
        var encrypted = await storage.ReadAsync(scope, StringTable.GetString279(), cancellationToken).ConfigureAwait(false);
        if (encrypted is null) return null;
        // Malformed JSON throws from the deserializer; a null result throws InvalidDataException.
        try { return JsonSerializer.Deserialize<LicenseKeyDocument>(encrypted) ?? throw new InvalidDataException(StringTable.GetString284()); }
        finally { CryptographicOperations.ZeroMemory(encrypted); }
    }

    private static void ValidateLicenseKeyDocument(LicenseKeyDocument? document, Uri authority)
    {
        // A document needs between 1 and 8 keys.
        if (document is null || document.Keys is null || document.Keys.Count is < 1 or > 8) throw new InvalidDataException(StringTable.GetString112());
        // The issuer must be absolute and equal the authority, ignoring case and a trailing slash.
        if (!Uri.TryCreate(document.Issuer, UriKind.Absolute, out var issuer) || !string.Equals(issuer.AbsoluteUri.TrimEnd('/'), authority.AbsoluteUri.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(StringTable.GetString113());
        // Every key needs a non-blank id and PEM and the expected algorithm, and no two keys may
        // share an id.
        if (document.Keys.Any(key => string.IsNullOrWhiteSpace(key.KeyId) || !string.Equals(key.Algorithm, StringTable.GetString204(), StringComparison.Ordinal) || string.IsNullOrWhiteSpace(key.PublicKeyPem)) ||
            document.Keys.Select(key => key.KeyId).Distinct(StringComparer.Ordinal).Count() != document.Keys.Count)
            throw new InvalidDataException(StringTable.GetString114());
    }

    /// <summary>
    /// Fresh keys come first, so DistinctBy keeps the fresh copy of a shared id. Take(8) keeps the
    /// result within the validator's limit. For example, 3 fresh keys and 7 cached keys with one
    /// shared id give 9 distinct keys; 8 are kept: the 3 fresh keys and the first 5 other cached
    /// keys.
    /// </summary>
    private static LicenseKeyDocument MergeLicenseKeys(LicenseKeyDocument fresh, LicenseKeyDocument? cached) => new(fresh.Issuer, (cached is null ? fresh.Keys : fresh.Keys.Concat(cached.Keys)).DistinctBy(key => key.KeyId, StringComparer.Ordinal).Take(8).ToArray());

    /// <summary>
    /// JSON names are fixed by the attributes, so the cached and fetched documents use the same
    /// shape.
    /// </summary>
    private sealed record LicenseKey([property: JsonPropertyName("kid")] string KeyId,
        [property: JsonPropertyName("alg")] string Algorithm,
        [property: JsonPropertyName("public_key_pem")] string PublicKeyPem);
    private sealed record LicenseKeyDocument([property: JsonPropertyName("issuer")] string Issuer,
        [property: JsonPropertyName("keys")] IReadOnlyList<LicenseKey> Keys);
    /// <summary>
    /// Deserialized with the serializer's default property names.
    /// </summary>
    private sealed record ProductionMembershipConfiguration(Guid ProductId, string ProductCode, string ClientId, string Authority, string Issuer, IReadOnlyList<LicenseKey> Keys);
}
