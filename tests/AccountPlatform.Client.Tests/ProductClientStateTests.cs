/*
 * Drives ProductClientState through sign-in, entitlement replies, network changes, restrictions,
 * clock movement and offline licences, and checks the snapshot and feature evaluation after each
 * step. Each reply is paired with a token from a Begin call. The matching Complete call returns
 * false when that token is stale, already used, of the wrong kind, or for another user. NewState
 * registers one product with a free feature "free", a paid feature "pro", a verifier that never
 * approves and a clock the test moves by hand. SignIn and Entitlement build the matching session
 * and server reply. Because no verifier here approves, "pro" is never allowed.
 */
using AccountPlatform.Client.Core;

namespace AccountPlatform.Client.Tests;

public sealed class ProductClientStateTests
{
    /// <summary>
    /// A fixed instant shared by the manual clock and by the default entitlement end (30 days
    /// later). Time-dependent results therefore do not depend on when the tests run.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A clock whose UtcNow the test sets directly, so time can be moved forward or backward
    /// between calls.
    /// </summary>
    private sealed class ManualClock : IClientClock
    {
        public DateTimeOffset UtcNow { get; set; } = Start;
    }

    // Answers with a fixed refusal, or waits for the test to release it; never answers valid.
    private sealed class RefusingVerifier(OfflineLicenseVerificationFailure failure, Task? gate = null, bool fail = false)
        : IOfflineLicenseVerifier
    {
        /// <summary>
        /// If a gate is given, the call waits on it first. If fail is set, it then throws.
        /// Otherwise it returns Invalid with the configured failure, so verification never
        /// succeeds.
        /// </summary>
        public async ValueTask<OfflineLicenseVerificationResult> VerifyAsync(
            ReadOnlyMemory<byte> payload, OfflineLicenseVerificationContext context, CancellationToken cancellationToken = default)
        {
            if (gate is not null) await gate;
            if (fail) throw new InvalidOperationException("verifier down");
            return OfflineLicenseVerificationResult.Invalid(failure);
        }
    }

    /// <summary>
    /// Each call uses a new ClientStateManager, so registering "p1" here never collides with a
    /// registration from another call or test.
    /// </summary>
    private static ProductClientState NewState(
        ManualClock? clock = null, bool restricted = false, IOfflineLicenseVerifier? verifier = null) =>
        new ClientStateManager().RegisterProduct(
            new ProductDefinition(new ProductContext("p1", "client", "Development"), ["free"], ["pro"], restricted),
            verifier ?? new RefusingVerifier(OfflineLicenseVerificationFailure.InvalidSignature),
            clock ?? new ManualClock());

    private static SessionIdentity SignIn(ProductClientState state, string user = "u1")
    {
        var identity = new SessionIdentity(user, "s-" + user);
        // A token taken while signed out completes the sign-in. The assertion fails the calling
        // test if the state refuses it.
        Assert.True(state.CompleteSignIn(state.BeginSignInRequest(), identity));
        return identity;
    }

    /// <summary>
    /// A server reply for product "p1", bound to the given user id and session id, with features
    /// ["pro"]. It ends 30 days after Start unless until is given.
    /// </summary>
    private static EntitlementSnapshot Entitlement(
        SessionIdentity who, long version, CommercialEntitlementStatus status, bool restricted = false, DateTimeOffset? until = null) =>
        new("p1", who.UserId, who.SessionId, version, status, until ?? Start.AddDays(30), ["pro"], restricted);

    [Fact]
    public void Product_state_evaluates_features_through_sign_in_and_entitlements()
    {
        var manager = new ClientStateManager();
        var definition = new ProductDefinition(new ProductContext("p1", "client", "Development"), ["free"], ["pro"]);
        var state = manager.RegisterProduct(definition, new RefusingVerifier(OfflineLicenseVerificationFailure.InvalidSignature));
        // Registering the same product twice on one manager throws. TryGetProduct then returns the
        // very instance from the first registration.
        Assert.Throws<InvalidOperationException>(() =>
            manager.RegisterProduct(definition, new RefusingVerifier(OfflineLicenseVerificationFailure.InvalidSignature)));
        Assert.True(manager.TryGetProduct("p1", out var found));
        Assert.Same(state, found);

        Assert.True(state.EvaluateFeature("free").IsAllowed);
        // "free" is allowed with no session, "pro" asks for sign-in, and a name in neither list
        // reads as unknown.
        Assert.Equal(FeatureAccessStatus.LoginRequired, state.EvaluateFeature("pro").Status);
        Assert.False(state.EvaluateFeature("unknown").IsKnownFeature);

        var who = SignIn(state);
        // Signed in but with no entitlement yet, the paid feature waits for online verification.
        Assert.Equal(FeatureAccessStatus.OnlineVerificationRequired, state.EvaluateFeature("pro").Status);
        Assert.True(state.CompleteEntitlementRequest(state.BeginEntitlementRefreshRequest(), Entitlement(who, 1, CommercialEntitlementStatus.Free)));
        // A Free reply answers the online check, so authorization becomes OnlineVerified and "pro"
        // now needs a membership.
        Assert.Equal(FeatureAccessStatus.MembershipRequired, state.EvaluateFeature("pro").Status);
        Assert.Equal(AuthorizationAvailability.OnlineVerified, state.Snapshot.Authorization);

        // A paid entitlement without an offline licence still needs the licence: nothing here grants paid use.
        Assert.True(state.CompleteEntitlementRequest(state.BeginEntitlementRefreshRequest(), Entitlement(who, 2, CommercialEntitlementStatus.PaidActive)));
        // Going from Free to PaidActive moves "pro" back to OnlineVerificationRequired, not to
        // allowed.
        Assert.Equal(FeatureAccessStatus.OnlineVerificationRequired, state.EvaluateFeature("pro").Status);
    }

    [Fact]
    public void Late_and_stale_completions_are_dropped()
    {
        var state = NewState();
        // This token is taken before the sign-in below. SignIn takes and completes a newer token,
        // which leaves this one stale.
        var early = state.BeginSignInRequest();
        var who = SignIn(state);
        Assert.False(state.CompleteSignIn(early, new SessionIdentity("late", "late")));
        // A sign-in token taken while signed in is refused.
        Assert.False(state.CompleteSignIn(state.BeginSignInRequest(), new SessionIdentity("u2", "s2")));

        var refresh = state.BeginEntitlementRefreshRequest();
        // A token from the general BeginRequest is refused for an entitlement reply.
        Assert.False(state.CompleteEntitlementRequest(state.BeginRequest(), Entitlement(who, 1, CommercialEntitlementStatus.Free)));
        state.SignOut();
        // Sign-out invalidates the refresh token taken earlier, so its reply is dropped and no
        // session is left.
        Assert.False(state.CompleteEntitlementRequest(refresh, Entitlement(who, 1, CommercialEntitlementStatus.Free)));
        Assert.Null(state.CurrentSession);

        var again = SignIn(state, "u2");
        var token = state.BeginEntitlementRefreshRequest();
        Assert.True(state.CompleteEntitlementRequest(token, Entitlement(again, 1, CommercialEntitlementStatus.Free)));
        // Reusing a token that has already completed is refused.
        Assert.False(state.CompleteEntitlementRequest(token, Entitlement(again, 1, CommercialEntitlementStatus.Free)));
        // Another user's entitlement never lands in this session.
        Assert.False(state.CompleteEntitlementRequest(state.BeginEntitlementRefreshRequest(), Entitlement(who, 2, CommercialEntitlementStatus.Free)));
    }

    [Fact]
    public void Entitlement_versions_and_revocation_rule_later_replies()
    {
        var state = NewState();
        var who = SignIn(state);
        Assert.True(state.CompleteEntitlementRequest(state.BeginEntitlementRefreshRequest(), Entitlement(who, 5, CommercialEntitlementStatus.Free)));
        // Versions only move forward: version 4 arriving after 5 is refused, even though it would
        // grant more.
        Assert.False(state.CompleteEntitlementRequest(state.BeginEntitlementRefreshRequest(), Entitlement(who, 4, CommercialEntitlementStatus.PaidActive)));
        Assert.True(state.CompleteEntitlementRequest(state.BeginEntitlementRefreshRequest(), Entitlement(who, 7, CommercialEntitlementStatus.Revoked)));
        // Accepting the Revoked reply at version 7 records 7 as the highest rejected version and
        // restricts the paid feature.
        Assert.Equal(7, state.Snapshot.RejectedThroughEntitlementVersion);
        Assert.Equal(FeatureAccessStatus.ProductRestricted, state.EvaluateFeature("pro").Status);
        // A second reply at version 7 is refused even as PaidActive, so a revocation cannot be
        // overturned at its own version.
        Assert.False(state.CompleteEntitlementRequest(state.BeginEntitlementRefreshRequest(), Entitlement(who, 7, CommercialEntitlementStatus.PaidActive)));
        // Version 8, past the revoked version, is accepted, and "pro" returns to
        // MembershipRequired.
        Assert.True(state.CompleteEntitlementRequest(state.BeginEntitlementRefreshRequest(), Entitlement(who, 8, CommercialEntitlementStatus.Free)));
        Assert.Equal(FeatureAccessStatus.MembershipRequired, state.EvaluateFeature("pro").Status);
    }

    [Fact]
    public void Network_loss_asks_for_online_verification()
    {
        var state = NewState();
        // Going offline while signed out leaves authorization at None, because there is no session
        // to verify.
        state.RecordOffline();
        Assert.Equal(AuthorizationAvailability.None, state.Snapshot.Authorization);
        SignIn(state);
        // A network failure with a session moves authorization to RequiresOnlineVerification.
        // Recording the network as online afterwards sets Network back to Online.
        state.RecordNetworkFailure();
        Assert.Equal(NetworkState.Failed, state.Snapshot.Network);
        Assert.Equal(AuthorizationAvailability.RequiresOnlineVerification, state.Snapshot.Authorization);
        state.RecordNetworkOnline();
        Assert.Equal(NetworkState.Online, state.Snapshot.Network);
    }

    [Fact]
    public void Restrictions_from_definition_server_and_client()
    {
        var definitionRestricted = NewState(restricted: true);
        SignIn(definitionRestricted);
        // The client flag cannot lift a restriction set in the definition. Only paid access is
        // blocked; "free" stays allowed.
        definitionRestricted.SetProductRestriction(false);
        Assert.Equal(AuthorizationAvailability.ProductRestricted, definitionRestricted.Snapshot.Authorization);
        Assert.True(definitionRestricted.EvaluateFeature("free").IsAllowed);

        var state = NewState();
        var who = SignIn(state);
        // A server reply carrying the restricted flag keeps "pro" at ProductRestricted, even after
        // the client clears its own flag.
        Assert.True(state.CompleteEntitlementRequest(state.BeginEntitlementRefreshRequest(), Entitlement(who, 1, CommercialEntitlementStatus.PaidActive, restricted: true)));
        state.SetProductRestriction(false);
        Assert.Equal(FeatureAccessStatus.ProductRestricted, state.EvaluateFeature("pro").Status);

        var client = NewState();
        SignIn(client);
        // Of the three sources, only the client's own flag is lifted by
        // SetProductRestriction(false). Authorization then returns to None.
        client.SetProductRestriction(true);
        Assert.Equal(FeatureAccessStatus.ProductRestricted, client.EvaluateFeature("pro").Status);
        client.SetProductRestriction(false);
        Assert.Equal(AuthorizationAvailability.None, client.Snapshot.Authorization);
    }

    [Fact]
    public void Clock_rollback_is_latched_until_a_server_reply()
    {
        var clock = new ManualClock();
        var state = NewState(clock);
        var who = SignIn(state);
        Assert.True(state.CompleteEntitlementRequest(state.BeginEntitlementRefreshRequest(), Entitlement(who, 1, CommercialEntitlementStatus.Free)));
        // The clock is moved to one hour before Start, the time at which the reply was accepted.
        // This counts as a rollback and forces online verification.
        clock.UtcNow = Start.AddHours(-1);
        Assert.Equal(FeatureAccessStatus.OnlineVerificationRequired, state.EvaluateFeature("pro").Status);
        Assert.True(state.Snapshot.ClockRollbackDetected);
        // A newly accepted server reply clears the latched flag, even though the clock is still an
        // hour behind.
        Assert.True(state.CompleteEntitlementRequest(state.BeginEntitlementRefreshRequest(), Entitlement(who, 2, CommercialEntitlementStatus.Free)));
        Assert.False(state.Snapshot.ClockRollbackDetected);
    }

    [Fact]
    public void Expired_membership_reads_as_expired()
    {
        var clock = new ManualClock();
        var state = NewState(clock);
        var who = SignIn(state);
        Assert.True(state.CompleteEntitlementRequest(state.BeginEntitlementRefreshRequest(),
            Entitlement(who, 1, CommercialEntitlementStatus.PaidActive, until: Start.AddHours(1))));
        // Two hours after Start is past the one-hour end, so the snapshot reports Expired although
        // the reply said PaidActive.
        clock.UtcNow = Start.AddHours(2);
        Assert.Equal(CommercialEntitlementStatus.Expired, state.Snapshot.CommercialStatus);
        // A paid membership without an end time must be perpetual.
        Assert.Throws<ArgumentException>(() => new EntitlementSnapshot("p1", who.UserId, who.SessionId, 2, CommercialEntitlementStatus.PaidActive, null, ["pro"]));
    }

    [Fact]
    public async Task Offline_licences_are_refused_on_every_path()
    {
        var state = NewState();
        // With no session, applying a licence gives LoginRequired.
        Assert.Equal(LicenseApplyStatus.LoginRequired, (await state.VerifyAndApplyOfflineLicenseAsync(new byte[1], "i", "t")).Status);
        SignIn(state);
        var refused = await state.VerifyAndApplyOfflineLicenseAsync(new byte[1], "i", "t");
        // Signed in, the verifier's InvalidSignature comes back as VerificationFailed with that
        // same failure, and Applied stays false.
        Assert.Equal((LicenseApplyStatus.VerificationFailed, OfflineLicenseVerificationFailure.InvalidSignature), (refused.Status, refused.Failure));
        Assert.False(refused.Applied);

        var throwing = NewState(verifier: new RefusingVerifier(OfflineLicenseVerificationFailure.InvalidPayload, fail: true));
        SignIn(throwing);
        // A verifier that throws is reported as VerifierUnavailable, not as the InvalidPayload it
        // was built with, and its exception does not escape.
        Assert.Equal(OfflineLicenseVerificationFailure.VerifierUnavailable, (await throwing.VerifyAndApplyOfflineLicenseAsync(new byte[1], "i", "t")).Failure);

        var gate = new TaskCompletionSource();
        var slow = NewState(verifier: new RefusingVerifier(OfflineLicenseVerificationFailure.InvalidPayload, gate.Task));
        SignIn(slow);
        // Verification starts and waits at the gate, the session ends, and then the gate opens.
        // The result is StaleRequest, so a verdict for a session that ended meanwhile is never
        // applied.
        var pending = slow.VerifyAndApplyOfflineLicenseAsync(new byte[1], "i", "t");
        slow.SignOut();
        gate.SetResult();
        Assert.Equal(LicenseApplyStatus.StaleRequest, (await pending).Status);
    }

    [Fact]
    public void Restoring_the_current_session_again_keeps_its_state()
    {
        var state = NewState();
        var identity = new SessionIdentity("u1", "s1");
        state.RestoreProduct(identity);
        // RestoreProduct starts a session from a known identity. Its Generation is kept to compare
        // against after the second restore.
        var generation = state.Snapshot.Generation;

        Assert.True(state.CompleteEntitlementRequest(state.BeginEntitlementRefreshRequest(), Entitlement(identity, 1, CommercialEntitlementStatus.Free)));
        var revision = state.Snapshot.StateRevision;
        // The same session refreshed again keeps its state.
        state.CompleteRestore(identity);
        // Completing a restore for the identity that is already current changes neither Generation
        // nor StateRevision.
        Assert.Equal((generation, revision), (state.Snapshot.Generation, state.Snapshot.StateRevision));
    }
}
