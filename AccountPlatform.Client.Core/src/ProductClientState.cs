/*
 * Tracks one product's client-side session, entitlement, offline license, network and restriction
 * state behind a single lock, and answers per-feature access questions from it. Async work starts
 * with a token that captures the current generation, a request id and the session identity. A
 * completion method accepts a result only while that token is still pending, came from this
 * instance and matches a generation not yet bumped by sign-in, restore or sign-out. Entitlements
 * and offline licenses are further ordered by entitlement version, and revoked versions are
 * remembered so older grants cannot come back. Methods that change state bump a revision counter
 * and raise StateChanged with a snapshot built under the lock but delivered after it is released.
 */
namespace AccountPlatform.Client.Core;

/// <summary>
/// Last recorded network outcome; Offline and Failed move a signed-in state with no authorization
/// yet to RequiresOnlineVerification.
/// </summary>
public enum NetworkState
{
    Unknown,
    Online,
    Offline,
    Failed,
}

public enum FeatureAccessStatus
{
    Allowed,
    LoginRequired,
    MembershipRequired,
    OnlineVerificationRequired,
    ProductRestricted,
    DeviceLimitReached,
}

/// <summary>
/// Complete independent client state for one product. Session and entitlement generation checks stop late results.
/// </summary>
public sealed class ProductClientState
{
    private readonly ProductDefinition _definition;
    private readonly IOfflineLicenseVerifier _licenseVerifier;
    private readonly IClientClock _clock;
    /// <summary>
    /// Guards every mutable field below; methods named with the Unsafe suffix expect the caller to
    /// already hold it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Random per-instance id stamped into tokens, so a token from another ProductClientState
    /// instance is refused, even one for the same product.
    /// </summary>
    private readonly string _ownerId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Ids of requests started in the current generation and not yet completed; removing an id on
    /// completion lets each token complete at most once.
    /// </summary>
    private readonly HashSet<long> _pendingRequests = [];

    /// <summary>
    /// Bumped by sign-in, restore and sign-out; tokens carrying an older generation can no longer
    /// complete.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Pre-incremented and never reset, so ids start at 1 and stay unique within this instance.
    /// </summary>
    private long _nextRequestId;
    private SessionSnapshot? _session;
    private EntitlementSnapshot? _entitlement;
    private OfflineLicense? _offlineLicense;
    private CommercialEntitlementStatus _commercialStatus;
    private AuthorizationAvailability _authorization;
    private NetworkState _network;
    /// <summary>
    /// Combines the definition's flag, the server flag and any local restriction; the server part
    /// is kept separately so SetProductRestriction(false) cannot clear it.
    /// </summary>
    private bool _productRestricted;
    private bool _serverProductRestricted;
    /// <summary>
    /// Highest entitlement version seen with Revoked status; any entitlement or license at or below
    /// it counts as stale, and null means nothing has been revoked.
    /// </summary>
    private long? _rejectedThroughEntitlementVersion;
    private long _stateRevision;
    /// <summary>
    /// High-water mark of observed clock readings, used to notice the clock moving backwards.
    /// </summary>
    private DateTimeOffset _lastObservedUtc;
    /// <summary>
    /// Stays set until an entitlement is accepted or a session is installed.
    /// </summary>
    private bool _clockRollbackDetected;

    /// <summary>
    /// Falls back to SystemClientClock when no clock is given; the watermark starts at construction
    /// time, so any later reading earlier than that counts as a rollback.
    /// </summary>
    public ProductClientState(
        ProductDefinition definition,
        IOfflineLicenseVerifier licenseVerifier,
        IClientClock? clock = null)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        _licenseVerifier = licenseVerifier ?? throw new ArgumentNullException(nameof(licenseVerifier));
        _clock = clock ?? new SystemClientClock();
        _productRestricted = definition.IsRestricted;
        _lastObservedUtc = _clock.UtcNow;
    }

    public ProductContext Product => _definition.Context;
    public event Action<ProductStateSnapshot>? StateChanged;

    public SessionSnapshot? CurrentSession
    {
        get
        {
            lock (_gate)
            {
                return _session;
            }
        }
    }

    /// <summary>
    /// Building a snapshot also samples the clock, so merely reading this property can set the
    /// rollback flag.
    /// </summary>
    public ProductStateSnapshot Snapshot
    {
        get
        {
            lock (_gate)
            {
                return CreateSnapshotUnsafe();
            }
        }
    }

    /// <summary>
    /// Completion later compares the captured generation and identity with the current state.
    /// Example: a token begun at generation 3 by user U can no longer complete once sign-out moves
    /// the generation to 4.
    /// </summary>
    public RequestGenerationToken BeginRequest(RequestKind kind = RequestKind.General)
    {
        lock (_gate)
        {
            var requestId = ++_nextRequestId;
            _pendingRequests.Add(requestId);
            return new RequestGenerationToken(
                _ownerId,
                Product.ProductId,
                _generation,
                requestId,
                kind,
                _session?.UserId,
                _session?.SessionId);
        }
    }

    public RequestGenerationToken BeginSignInRequest()
    {
        return BeginRequest(RequestKind.SignIn);
    }

    public RequestGenerationToken BeginEntitlementRefreshRequest()
    {
        return BeginRequest(RequestKind.RefreshEntitlements);
    }

    /// <summary>
    /// Only retires the token: false when it is foreign, outdated or already completed; no state
    /// changes and no event is raised.
    /// </summary>
    public bool CompleteRequest(RequestGenerationToken token)
    {
        lock (_gate)
        {
            return TryCompleteRequestUnsafe(token);
        }
    }

    public bool CompleteSignIn(RequestGenerationToken token, SessionIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ProductStateSnapshot? changed = null;
        lock (_gate)
        {
            // Accepted only for a current SignIn token begun while signed out, meaning a null user
            // and session in the token. The token is retired before its identity is checked, so a
            // sign-in token begun during a session is consumed and still refused.
            if (token.Kind != RequestKind.SignIn || !TryCompleteRequestUnsafe(token) ||
                token.UserId is not null || token.SessionId is not null)
            {
                return false;
            }

            // Installing bumps the generation again, which voids every other pending request.
            changed = InstallSessionUnsafe(identity);
        }

        RaiseStateChanged(changed);
        return true;
    }

    /// <summary>
    /// Voids every in-flight request before a stored session's token is refreshed, so nothing
    /// started before the restore can complete against the restored session.
    /// </summary>
    public void BeginRestore()
    {
        ProductStateSnapshot changed;
        lock (_gate)
        {
            _pendingRequests.Clear();
            // Session, entitlement and license are left in place; only the generation moves, yet
            // the revision is bumped and the event still fires.
            _generation++;
            TouchRevisionUnsafe();
            changed = CreateSnapshotUnsafe();
        }

        RaiseStateChanged(changed);
    }

    /// <summary>
    /// Installs a restored session once its token is refreshed; when that identity already is the
    /// current session (a same-session refresh) the state is left as it is.
    /// </summary>
    public void CompleteRestore(SessionIdentity identity) => Restore(identity, keepCurrentSession: true);

    /// <summary>
    /// Installs a stored session as the current one, exactly as an accepted sign-in does.
    /// </summary>
    public void RestoreProduct(SessionIdentity identity) => Restore(identity, keepCurrentSession: false);

    /// <summary>
    /// With keepCurrentSession, a restore of the identity that is already current is skipped; a
    /// reinstall would otherwise drop its entitlement and license. RestoreProduct always resets.
    /// </summary>
    private void Restore(SessionIdentity identity, bool keepCurrentSession)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ProductStateSnapshot changed;
        lock (_gate)
        {
            // Checked and installed under one lock, so no other install can slip in between.
            if (keepCurrentSession && _session?.UserId == identity.UserId && _session.SessionId == identity.SessionId)
            {
                // Nothing changed, so no event is raised.
                return;
            }

            changed = InstallSessionUnsafe(identity);
        }

        RaiseStateChanged(changed);
    }

    /// <summary>
    /// Resets everything tied to the previous session and clears the rollback flag; the new session
    /// records the generation it was installed in. The caller must hold the lock and raise the
    /// returned snapshot after releasing it.
    /// </summary>
    private ProductStateSnapshot InstallSessionUnsafe(SessionIdentity identity)
    {
        _pendingRequests.Clear();
        _generation++;
        _session = new SessionSnapshot(identity.UserId, identity.SessionId, _generation);
        _entitlement = null;
        _offlineLicense = null;
        _commercialStatus = CommercialEntitlementStatus.Unknown;
        _authorization = AuthorizationAvailability.None;
        _network = NetworkState.Unknown;
        _productRestricted = _definition.IsRestricted;
        _serverProductRestricted = false;
        _rejectedThroughEntitlementVersion = null;
        _clockRollbackDetected = false;
        TouchRevisionUnsafe();
        return CreateSnapshotUnsafe();
    }

    /// <summary>
    /// Same reset as a session install but leaves no session; the rollback flag and clock watermark
    /// are kept. Returns true and raises an event even when already signed out.
    /// </summary>
    public bool SignOut()
    {
        ProductStateSnapshot? changed;
        lock (_gate)
        {
            _generation++;
            _pendingRequests.Clear();
            _session = null;
            _entitlement = null;
            _offlineLicense = null;
            _commercialStatus = CommercialEntitlementStatus.Unknown;
            _authorization = AuthorizationAvailability.None;
            _network = NetworkState.Unknown;
            _productRestricted = _definition.IsRestricted;
            _serverProductRestricted = false;
            _rejectedThroughEntitlementVersion = null;
            TouchRevisionUnsafe();
            changed = CreateSnapshotUnsafe();
        }

        RaiseStateChanged(changed);
        return true;
    }

    public void RecordNetworkOnline()
    {
        SetNetwork(NetworkState.Online);
    }

    public void RecordNetworkFailure()
    {
        SetNetwork(NetworkState.Failed);
    }

    public void RecordOffline()
    {
        SetNetwork(NetworkState.Offline);
    }

    public bool CompleteEntitlementRequest(RequestGenerationToken token, EntitlementSnapshot entitlement)
    {
        ArgumentNullException.ThrowIfNull(entitlement);
        ProductStateSnapshot? changed = null;
        lock (_gate)
        {
            // Refuses a wrong kind, a foreign or outdated token, a token whose captured session
            // differs from the current one, and a snapshot for another product, user or session.
            // The token is retired before the session and context checks, so such a mismatch still
            // consumes it.
            if (token.Kind != RequestKind.RefreshEntitlements || !TryCompleteRequestUnsafe(token) ||
                !MatchesCurrentSessionUnsafe(token) || !MatchesContext(entitlement))
            {
                return false;
            }

            // Refuses versions at or below the revoked watermark, or older than the held
            // entitlement or offline license. Example: revoked through 7, version 7 is refused and
            // 8 is accepted.
            if (IsStaleVersionUnsafe(entitlement.EntitlementVersion))
            {
                return false;
            }

            if (_entitlement is not null && entitlement.EntitlementVersion < _entitlement.EntitlementVersion)
            {
                return false;
            }

            _entitlement = entitlement;
            _commercialStatus = entitlement.Status;
            // Revoked status alone restricts the product, even when the server's restriction flag
            // is false.
            _serverProductRestricted = entitlement.ProductRestricted || entitlement.Status == CommercialEntitlementStatus.Revoked;
            _productRestricted = _definition.IsRestricted || _serverProductRestricted;
            _network = NetworkState.Online;
            if (entitlement.Status == CommercialEntitlementStatus.Revoked)
            {
                // Raising the watermark means neither a replayed entitlement nor a license at this
                // version or below can restore access later.
                _rejectedThroughEntitlementVersion = MaxVersion(
                    _rejectedThroughEntitlementVersion,
                    entitlement.EntitlementVersion);
                _offlineLicense = null;
            }
            else if (_offlineLicense is not null && _offlineLicense.EntitlementVersion < entitlement.EntitlementVersion)
            {
                _offlineLicense = null;
            }

            // Restriction wins; otherwise a kept license, which by now is at least this version,
            // gives OfflineAuthorized, else OnlineVerified.
            _authorization = _productRestricted
                ? AuthorizationAvailability.ProductRestricted
                : _offlineLicense is not null &&
                  _offlineLicense.EntitlementVersion >= entitlement.EntitlementVersion
                    ? AuthorizationAvailability.OfflineAuthorized
                    : AuthorizationAvailability.OnlineVerified;
            _clockRollbackDetected = false;
            // Uses server time when the snapshot carries it, so later local readings are compared
            // against that value when looking for a rollback.
            _lastObservedUtc = entitlement.ServerUtcNow ?? _clock.UtcNow;
            TouchRevisionUnsafe();
            changed = CreateSnapshotUnsafe();
        }

        RaiseStateChanged(changed);
        return true;
    }

    public async ValueTask<LicenseApplyResult> VerifyAndApplyOfflineLicenseAsync(
        ReadOnlyMemory<byte> payload,
        string installationId,
        string devicePublicKeyThumbprint,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(devicePublicKeyThumbprint);
        OfflineLicenseVerificationContext context;
        RequestGenerationToken token;
        lock (_gate)
        {
            // Without a session there is nothing to bind a license to, so no request is started.
            if (_session is null)
            {
                return new LicenseApplyResult(LicenseApplyStatus.LoginRequired);
            }

            // The verifier runs outside the lock; the token lets its result be dropped if sign-in,
            // restore or sign-out happens in the meantime.
            token = BeginRequestUnsafe(RequestKind.VerifyOfflineLicense);
            context = new OfflineLicenseVerificationContext(
                Product,
                new SessionIdentity(_session.UserId, _session.SessionId),
                installationId,
                devicePublicKeyThumbprint);
        }

        OfflineLicenseVerificationResult verification;
        try
        {
            verification = await _licenseVerifier
                .VerifyAsync(payload, context, cancellationToken)
                .ConfigureAwait(false);
            // Even when the verifier ignores cancellation, its result is dropped here once
            // cancellation was requested.
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // On caller cancellation the request id is released and the exception is rethrown.
            lock (_gate)
            {
                _pendingRequests.Remove(token.RequestId);
            }

            throw;
        }
        catch
        {
            // Any other verifier exception releases the id and is reported as VerifierUnavailable
            // rather than thrown.
            lock (_gate)
            {
                _pendingRequests.Remove(token.RequestId);
            }

            return new LicenseApplyResult(
                LicenseApplyStatus.VerificationFailed,
                OfflineLicenseVerificationFailure.VerifierUnavailable);
        }

        ProductStateSnapshot? changed = null;
        lock (_gate)
        {
            // The request must still be pending in this generation, with the session unchanged
            // since it started.
            if (!TryCompleteRequestUnsafe(token) || !MatchesCurrentSessionUnsafe(token))
            {
                return new LicenseApplyResult(LicenseApplyStatus.StaleRequest);
            }

            // An invalid result that gives no reason, or a result with no license and no reason,
            // is reported as InvalidPayload.
            if (!verification.IsValid || verification.License is null)
            {
                return new LicenseApplyResult(
                    LicenseApplyStatus.VerificationFailed,
                    verification.Failure == OfflineLicenseVerificationFailure.None
                        ? OfflineLicenseVerificationFailure.InvalidPayload
                        : verification.Failure);
            }

            var license = verification.License;
            // Besides the verifier's result, the license must name this product, client, user and
            // session plus the caller's installation id and device thumbprint.
            if (!MatchesContext(license, installationId, devicePublicKeyThumbprint))
            {
                return new LicenseApplyResult(
                    LicenseApplyStatus.Rejected,
                    OfflineLicenseVerificationFailure.WrongContext);
            }

            // Stale licenses, including ones inside the revoked range, are reported as Revoked.
            if (IsStaleLicenseUnsafe(license))
            {
                return new LicenseApplyResult(
                    LicenseApplyStatus.Rejected,
                    OfflineLicenseVerificationFailure.Revoked);
            }

            // Sampling the clock here can set the rollback flag; while it is set, every license is
            // refused until an entitlement or a new session clears it.
            ObserveClockUnsafe();
            if (_clockRollbackDetected)
            {
                return new LicenseApplyResult(
                    LicenseApplyStatus.Rejected,
                    OfflineLicenseVerificationFailure.ClockRollback);
            }

            _offlineLicense = license;
            // The license alone decides trial or paid, replacing any status the server gave.
            _commercialStatus = license.IsTrial
                ? CommercialEntitlementStatus.TrialActive
                : CommercialEntitlementStatus.PaidActive;
            _authorization = _productRestricted || _definition.IsRestricted
                ? AuthorizationAvailability.ProductRestricted
                : AuthorizationAvailability.OfflineAuthorized;
            // Access now rests on the license, and EvaluateFeature's online-check rule reads this
            // Offline value.
            _network = NetworkState.Offline;
            TouchRevisionUnsafe();
            changed = CreateSnapshotUnsafe();
        }

        RaiseStateChanged(changed);
        return new LicenseApplyResult(LicenseApplyStatus.Applied, OfflineLicenseVerificationFailure.None);
    }

    public FeatureEvaluation EvaluateFeature(string featureCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(featureCode);
        lock (_gate)
        {
            // Read before the clock is observed, so expiry comparisons in this call use this
            // reading even when it triggers a rollback.
            var now = _clock.UtcNow;
            ObserveClockUnsafe();
            var free = _definition.FreeFeatures.Contains(featureCode);
            var paid = _definition.PaidFeatures.Contains(featureCode);
            // Free features are allowed to everyone, signed in or not, even when the product is
            // restricted or revoked; a code in both lists counts as free.
            if (free)
            {
                return Decision(
                    featureCode,
                    FeatureAccessStatus.Allowed,
                    CommercialEntitlementStatus.Free,
                    AuthorizationAvailability.None,
                    null,
                    true);
            }

            // A code in neither list is reported as restricted and marked not known through the
            // final false argument.
            if (!paid)
            {
                return Decision(
                    featureCode,
                    FeatureAccessStatus.ProductRestricted,
                    _commercialStatus,
                    AuthorizationAvailability.ProductRestricted,
                    null,
                    false);
            }

            if (_session is null)
            {
                return Decision(
                    featureCode,
                    FeatureAccessStatus.LoginRequired,
                    _commercialStatus,
                    _authorization,
                    null,
                    true);
            }

            // Restriction and revocation outrank any offline license.
            if (_productRestricted || _commercialStatus == CommercialEntitlementStatus.Revoked)
            {
                return Decision(
                    featureCode,
                    FeatureAccessStatus.ProductRestricted,
                    _commercialStatus,
                    AuthorizationAvailability.ProductRestricted,
                    null,
                    true);
            }

            // A usable license grants a feature only when it lists that code; the reported end is
            // the license expiry.
            if (_offlineLicense is not null && IsOfflineLicenseUsableUnsafe(featureCode, now))
            {
                return Decision(
                    featureCode,
                    FeatureAccessStatus.Allowed,
                    _commercialStatus,
                    AuthorizationAvailability.OfflineAuthorized,
                    _offlineLicense.ExpiresAt,
                    true);
            }

            // With && binding tighter than ||, this is an OR of: rollback; Offline or Failed
            // network with Unknown or an active status; an active status without usable offline
            // authorization; RequiresOnlineVerification with Unknown or an active status; no
            // entitlement; an entitlement with Unknown status. Example: online with a Free-status
            // entitlement and OnlineVerified authorization, every clause is false, so the answer
            // is MembershipRequired.
            var needsOnlineCheck = _clockRollbackDetected ||
                                   _network is NetworkState.Offline or NetworkState.Failed &&
                                   _commercialStatus is CommercialEntitlementStatus.Unknown or
                                       CommercialEntitlementStatus.TrialActive or
                                       CommercialEntitlementStatus.PaidActive or
                                       CommercialEntitlementStatus.CompensatedActive ||
                                   _commercialStatus is CommercialEntitlementStatus.TrialActive or
                                       CommercialEntitlementStatus.PaidActive or
                                       CommercialEntitlementStatus.CompensatedActive &&
                                   !HasUsableOfflineAuthorizationUnsafe(now) ||
                                   _authorization == AuthorizationAvailability.RequiresOnlineVerification &&
                                   _commercialStatus is CommercialEntitlementStatus.Unknown or
                                       CommercialEntitlementStatus.TrialActive or
                                       CommercialEntitlementStatus.PaidActive or
                                       CommercialEntitlementStatus.CompensatedActive ||
                                   _entitlement is null ||
                                   _entitlement.Status == CommercialEntitlementStatus.Unknown;
            // The reported status shows Expired once an active membership has ended, and the
            // reported end prefers the entitlement's membership end over the license expiry.
            return Decision(
                featureCode,
                needsOnlineCheck ? FeatureAccessStatus.OnlineVerificationRequired : FeatureAccessStatus.MembershipRequired,
                EffectiveCommercialStatusUnsafe(now),
                needsOnlineCheck ? AuthorizationAvailability.RequiresOnlineVerification : _authorization,
                _entitlement?.MembershipUntil ?? _offlineLicense?.ExpiresAt,
                true);
        }
    }

    public void SetProductRestriction(bool restricted)
    {
        ProductStateSnapshot? changed;
        lock (_gate)
        {
            // A local flag can add a restriction but never lifts the definition's or the server's.
            _productRestricted = restricted || _definition.IsRestricted || _serverProductRestricted;
            // On lifting, a ProductRestricted authorization drops to None rather than its earlier
            // value, and stays there until an entitlement, license or network change sets it.
            _authorization = _productRestricted
                ? AuthorizationAvailability.ProductRestricted
                : _authorization == AuthorizationAvailability.ProductRestricted
                    ? AuthorizationAvailability.None
                    : _authorization;
            TouchRevisionUnsafe();
            changed = CreateSnapshotUnsafe();
        }

        RaiseStateChanged(changed);
    }

    /// <summary>
    /// Builds the same token as BeginRequest, for callers that already hold the lock.
    /// </summary>
    private RequestGenerationToken BeginRequestUnsafe(RequestKind kind)
    {
        var requestId = ++_nextRequestId;
        _pendingRequests.Add(requestId);
        return new RequestGenerationToken(
            _ownerId,
            Product.ProductId,
            _generation,
            requestId,
            kind,
            _session?.UserId,
            _session?.SessionId);
    }

    private bool TryCompleteRequestUnsafe(RequestGenerationToken token)
    {
        // The ownership and generation check runs first, so a foreign or outdated token never
        // removes an id in use by a current request.
        return IsCurrentRequestUnsafe(token) && _pendingRequests.Remove(token.RequestId);
    }

    private bool IsCurrentRequestUnsafe(RequestGenerationToken token)
    {
        return token.OwnerId == _ownerId &&
               token.ProductId == Product.ProductId &&
               token.Generation == _generation;
    }

    private bool MatchesCurrentSessionUnsafe(RequestGenerationToken token)
    {
        // Both null matches a signed-out state, so a token begun while signed out fits only while
        // still signed out.
        return token.UserId == _session?.UserId && token.SessionId == _session?.SessionId;
    }

    private bool MatchesContext(EntitlementSnapshot entitlement)
    {
        return entitlement.ProductId == Product.ProductId &&
               entitlement.UserId == _session?.UserId &&
               entitlement.SessionId == _session?.SessionId;
    }

    private bool MatchesContext(OfflineLicense license, string installationId, string thumbprint)
    {
        return license.ProductId == Product.ProductId &&
               license.ClientId == Product.ClientId &&
               license.UserId == _session?.UserId &&
               license.SessionId == _session?.SessionId &&
               license.InstallationId == installationId &&
               license.DevicePublicKeyThumbprint == thumbprint;
    }

    /// <summary>
    /// Example: revoked through 5, entitlement at 8, license at 6: versions 5 and 7 are stale,
    /// while 8 and above are not.
    /// </summary>
    private bool IsStaleVersionUnsafe(long version)
    {
        return _rejectedThroughEntitlementVersion is { } rejected && version <= rejected ||
               _entitlement is not null && version < _entitlement.EntitlementVersion ||
               _offlineLicense is not null && version < _offlineLicense.EntitlementVersion;
    }

    private bool IsStaleLicenseUnsafe(OfflineLicense license)
    {
        // When the version check fails or no license is held, the version check alone decides.
        if (IsStaleVersionUnsafe(license.EntitlementVersion) || _offlineLicense is null)
        {
            return IsStaleVersionUnsafe(license.EntitlementVersion);
        }

        // From here the new license is at or above the held one's entitlement version. Example:
        // held (entitlement 4, policy 2); a new (5, 1) is stale because of policy, and a new (4,
        // 2) is stale only when issued earlier.
        if (license.PolicyVersion < _offlineLicense.PolicyVersion)
        {
            return true;
        }

        if (license.EntitlementVersion != _offlineLicense.EntitlementVersion)
        {
            return license.EntitlementVersion < _offlineLicense.EntitlementVersion;
        }

        return license.PolicyVersion < _offlineLicense.PolicyVersion ||
               license.PolicyVersion == _offlineLicense.PolicyVersion && license.IssuedAt < _offlineLicense.IssuedAt;
    }

    /// <summary>
    /// Usable when there is no rollback, now lies in [NotBefore, ExpiresAt), membership is
    /// perpetual or not yet over, and the entitlement's membership end has not passed unless the
    /// license is newer. Example: license and entitlement both at version 3 with that end passed
    /// means unusable, while a license at version 4 ignores the date.
    /// </summary>
    private bool HasUsableOfflineAuthorizationUnsafe(DateTimeOffset now)
    {
        return !_clockRollbackDetected && _offlineLicense is not null &&
               now >= _offlineLicense.NotBefore &&
               now < _offlineLicense.ExpiresAt &&
               (_offlineLicense.IsPerpetual || _offlineLicense.MembershipUntil is { } until && now < until) &&
               (_entitlement is null || _offlineLicense.EntitlementVersion > _entitlement.EntitlementVersion ||
                _entitlement.MembershipUntil is not { } entitlementUntil || now < entitlementUntil);
    }

    private bool IsOfflineLicenseUsableUnsafe(string featureCode, DateTimeOffset now)
    {
        return HasUsableOfflineAuthorizationUnsafe(now) && _offlineLicense!.ActiveFeatures.Contains(featureCode);
    }

    /// <summary>
    /// Active statuses read as Expired once either the entitlement's or the license's membership
    /// end has passed; the stored status itself stays as it is.
    /// </summary>
    private CommercialEntitlementStatus EffectiveCommercialStatusUnsafe(DateTimeOffset now)
    {
        return _commercialStatus is CommercialEntitlementStatus.TrialActive or
                   CommercialEntitlementStatus.PaidActive or
                   CommercialEntitlementStatus.CompensatedActive &&
               (_entitlement?.MembershipUntil is { } entitlementUntil && now >= entitlementUntil ||
                _offlineLicense?.MembershipUntil is { } licenseUntil && now >= licenseUntil)
            ? CommercialEntitlementStatus.Expired
            : _commercialStatus;
    }

    /// <summary>
    /// Effective status and authorization are derived when the snapshot is built, so two snapshots
    /// with the same revision can differ as time passes.
    /// </summary>
    private ProductStateSnapshot CreateSnapshotUnsafe()
    {
        ObserveClockUnsafe();
        return new ProductStateSnapshot(
            Product,
            _session,
            _entitlement,
            _offlineLicense,
            EffectiveCommercialStatusUnsafe(_clock.UtcNow),
            EffectiveAuthorizationUnsafe(_clock.UtcNow),
            _network,
            _generation,
            _rejectedThroughEntitlementVersion,
            _stateRevision,
            _clockRollbackDetected);
    }

    /// <summary>
    /// The watermark only moves forward: a reading below it sets the flag without lowering it, and
    /// an equal reading changes nothing. Example: watermark 10:00, reading 09:59 means rollback;
    /// reading 10:01 moves the watermark to 10:01.
    /// </summary>
    private void ObserveClockUnsafe()
    {
        var now = _clock.UtcNow;
        if (now < _lastObservedUtc)
        {
            _clockRollbackDetected = true;
            return;
        }

        if (now > _lastObservedUtc)
        {
            _lastObservedUtc = now;
        }
    }

    /// <summary>
    /// An OfflineAuthorized state whose license is no longer usable, through expiry or rollback, is
    /// reported as RequiresOnlineVerification.
    /// </summary>
    private AuthorizationAvailability EffectiveAuthorizationUnsafe(DateTimeOffset now)
    {
        if (_productRestricted)
        {
            return AuthorizationAvailability.ProductRestricted;
        }

        return _authorization == AuthorizationAvailability.OfflineAuthorized && !HasUsableOfflineAuthorizationUnsafe(now)
            ? AuthorizationAvailability.RequiresOnlineVerification
            : _authorization;
    }

    private void TouchRevisionUnsafe()
    {
        // Overflow throws OverflowException instead of wrapping to a negative revision.
        checked
        {
            _stateRevision++;
        }
    }

    private static FeatureEvaluation Decision(
        string featureCode,
        FeatureAccessStatus status,
        CommercialEntitlementStatus commercial,
        AuthorizationAvailability authorization,
        DateTimeOffset? until,
        bool known)
    {
        return new FeatureEvaluation(featureCode, status, commercial, authorization, until, known);
    }

    /// <summary>
    /// Offline or Failed only escalates a signed-in state that has no authorization yet, and going
    /// Online does not undo that. Every call raises an event, even when nothing changed.
    /// </summary>
    private void SetNetwork(NetworkState state)
    {
        ProductStateSnapshot? changed;
        lock (_gate)
        {
            _network = state;
            if (state is NetworkState.Offline or NetworkState.Failed)
            {
                if (_authorization == AuthorizationAvailability.None && _session is not null)
                {
                    _authorization = AuthorizationAvailability.RequiresOnlineVerification;
                }
            }

            TouchRevisionUnsafe();
            changed = CreateSnapshotUnsafe();
        }

        RaiseStateChanged(changed);
    }

    private static long MaxVersion(long? current, long candidate)
    {
        // A null current acts as no bound. Example: (null, 4) gives 4, and (6, 4) gives 6.
        return current is { } value && value > candidate ? value : candidate;
    }

    /// <summary>
    /// Runs after the lock is released, so handlers never execute while holding _gate; a null
    /// snapshot raises nothing.
    /// </summary>
    private void RaiseStateChanged(ProductStateSnapshot? state)
    {
        if (state is not null)
        {
            StateChanged?.Invoke(state);
        }
    }
}
