/*
 * Drives a desktop membership screen. It lazily creates a MembershipRuntime, then pulls the plan
 * catalog, trial uses, account, entitlements, memberships and devices from its Api, and Snapshot
 * flattens all of the cached state into one anonymous object. Sign-in runs as a background OIDC
 * login whose browser step is an SmsOidcBrowser callback. StartSignInAsync waits until that
 * callback publishes its SmsLoginInteraction or the login ends, and EndSignInAsync releases it.
 * SyncPaymentAsync polls a cached order and payment attempt, and re-synchronizes authorization
 * once the order is fulfilled. Fetch failures are mostly swallowed and turned into an operation
 * message, and disposal cancels the shared lifetime token before checkpointing the runtime.
 */
using System.Text.Json;
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using AccountPlatform.Client.Core;
using AccountPlatform.Client.Http;
using App.Text;
using Duende.IdentityModel.OidcClient.Browser;
using Microsoft.Win32;
using QRCoder;

namespace Lanlemex.Membership;

public sealed class MembershipService : IAsyncDisposable
{
    /// <summary>
    /// DisposeAsync takes this single permit before checkpointing and disposing the runtime, then
    /// disposes the semaphore itself in its finally block.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Linked into runtime creation, the initial read, the login token and sign-out. DisposeAsync
    /// cancels it first, so those waits end before teardown.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private MembershipRuntime? _runtime;
    private ProductCatalogView? _catalog;
    private AccountView? _account;
    private IReadOnlyList<MembershipSummaryView> _memberships = [];
    private string? _installationId;
    /// <summary>
    /// Snapshot shows this message unless it is null or empty, in which case it falls back to
    /// _lastOperation. The refresh and payment paths reset it before doing their work.
    /// </summary>
    private string _activeOperation = StringTable.GetString16();
    private string _lastOperation = StringTable.GetString16();
    /// <summary>
    /// The Lazy is created on the first read of this property. DeriveDeviceKey runs only when Value
    /// is first read, which RefreshAfterRuntimeReadyAsync does only when no profile feature is
    /// allowed.
    /// </summary>
    private Lazy<string> DeviceKey => _deviceKey ??= new(DeriveDeviceKey);
    private Lazy<string>? _deviceKey;
    private ProductEntitlementView? _authorizationSnapshot;
    private TrialUsesView? _trialUses;
    private IReadOnlyList<DeviceView> _devices = [];
    private SmsLoginInteraction? _smsInteraction;
    private CancellationTokenSource? _loginCancellation;
    private Task? _loginTask;
    /// <summary>
    /// StartSignInAsync creates this and the next source before starting the login. The browser
    /// callback completes this one, and EndSignInAsync completes the next one so the callback can
    /// return.
    /// </summary>
    private TaskCompletionSource? _interactionObserved;
    private TaskCompletionSource? _interactionCompleted;
    private PlanView? _webPlan;
    private string? _phone;
    private readonly MembershipProfile _profile;
    private ProductOrderView? _orderView;
    private ProductPaymentAttemptView? _paymentAttemptView;
    private bool _requiresReview;
    public MembershipProfile Profile => _profile;
    private const string DisplacementReason = "你的账号已在另一台电脑登录，请重新登录。";
    private bool _disposing;
    public string AccountLabel => _runtime?.IsSignedIn == true
        ? (PhoneDisplay.Format(_account?.Phone, _phone) ?? StringTable.GetString125())
        : StringTable.GetString124();
    public event Action? Changed;
    private static string DeviceName => MembershipRuntime.ComputerName;
    public MembershipService(string productCode) => _profile = MembershipProfile.Configure(productCode);

    /// <summary>
    /// Returns the cached runtime if there is one. Otherwise creation gets a 35-second budget and
    /// the first data read gets its own 8-second budget, and both are cut short if the lifetime
    /// token is cancelled.
    /// </summary>
    private async Task<MembershipRuntime> EnsureRuntimeAsync()
    {
        if (_runtime is not null) return _runtime;

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(35));
        // A null result throws before the assignment takes effect, so _runtime stays null and the
        // next call tries again.
        _runtime = await MembershipRuntime.CreateAsync(new MutableProductFeatureGate(null), OpenSmsOidcBrowser, timeout.Token).ConfigureAwait(false)
            ?? throw new InvalidOperationException(StringTable.GetString323());

        using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        readTimeout.CancelAfter(TimeSpan.FromSeconds(8));
        // _runtime is already set here, which the refresh needs. The displacement check runs after
        // the refresh and may clear what the refresh just loaded.
        await RefreshAfterRuntimeReadyAsync(readTimeout.Token).ConfigureAwait(false);
        await SignOutIfDisplacedAsync(_runtime).ConfigureAwait(false);
        return _runtime;
    }

    /// <summary>
    /// TakeDisplacedByAnotherComputer is evaluated first, so it is called even when nobody is
    /// signed in. Sign-out happens only when it returns true and the runtime is still signed in,
    /// and any sign-out failure is ignored. The local account caches are cleared in either case.
    /// The catalog, trial uses and authorization snapshot are kept.
    /// </summary>
    private async Task SignOutIfDisplacedAsync(MembershipRuntime runtime)
    {
        if (!runtime.TakeDisplacedByAnotherComputer() || !runtime.IsSignedIn) return;
        await EndSignInAsync().ConfigureAwait(false);
        try { await runtime.SignOutAsync(_lifetime.Token).ConfigureAwait(false); }
        catch (Exception) { }
        _account = null;
        _phone = null;
        _installationId = null;
        _memberships = [];
        _orderView = null;
        _paymentAttemptView = null;
        _webPlan = null;
        _devices = [];
        _lastOperation = StringTable.GetString326();
        _activeOperation = StringTable.GetString16();
    }

    /// <summary>
    /// Needs a created runtime (EnsureRuntimeAsync). The call returns at once while an SMS
    /// interaction is already showing. Otherwise it discards any earlier login, starts a new one,
    /// and waits for whichever comes first: the browser callback publishing its interaction, or the
    /// login finishing. The cancellation argument stops only this wait, not the login itself.
    /// </summary>
    private async Task StartSignInAsync(CancellationToken cancellation)
    {
        if (_smsInteraction is not null) return;
        await EndSignInAsync().ConfigureAwait(false);
        _loginCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Asynchronous continuations keep code waiting on these sources from running inline on the
        // thread that completes them, which is the browser callback or EndSignInAsync.
        _interactionObserved = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _interactionCompleted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _loginTask = _runtime!.SignInAsync(_loginCancellation.Token);
        var observed = await Task.WhenAny(_interactionObserved.Task, _loginTask).WaitAsync(cancellation).ConfigureAwait(false);
        // Awaiting here rethrows the exception if the login ended without ever showing an
        // interaction.
        if (ReferenceEquals(observed, _loginTask))
            await _loginTask.ConfigureAwait(false);
        _activeOperation = StringTable.GetString16();
    }

    /// <summary>
    /// The order matters. Cancelling first stops SignInAsync, completing the interaction source
    /// lets the browser callback return, and only then is the login awaited, with its errors
    /// ignored. This is safe to call repeatedly or when no login exists.
    /// </summary>
    private async Task EndSignInAsync()
    {
        _loginCancellation?.Cancel();
        _interactionCompleted?.TrySetResult();
        if (_loginTask is not null)
        {
            try { await _loginTask.ConfigureAwait(false); }
            catch (Exception) { }
        }
        _smsInteraction = null;
        _loginTask = null;
        _loginCancellation?.Dispose();
        _loginCancellation = null;
    }

    /// <summary>
    /// All requests start before any is awaited, so they run at the same time. When the caller
    /// supplies an already synchronized entitlement, it is reused instead of being fetched again.
    /// </summary>
    private async Task RefreshAfterRuntimeReadyAsync(CancellationToken cancellation, ProductEntitlementView? synchronized = null)
    {
        _activeOperation = StringTable.GetString16();

        var catalogTask = _runtime!.Api.GetPlansAsync(cancellation);

        // Trial uses are fetched only when none of the profile's features is allowed. This is also
        // the only place that forces the device key to be derived.
        var trialTask = Profile.Features.Any(_runtime.FeatureGate.Allows)
            ? null
            : _runtime.Api.GetTrialUsesAsync(DeviceKey.Value, cancellation);

        Task<AccountView>? accountTask = null;
        Task<ProductEntitlementView>? entitlementTask = null;
        Task<IReadOnlyList<MembershipSummaryView>>? membershipsTask = null;
        Task<IReadOnlyList<DeviceView>>? devicesTask = null;
        if (_runtime.IsSignedIn)
        {
            accountTask = _runtime.Api.GetMeAsync(cancellation);

            // The device list is scoped to the offline license's installation id when it parses as
            // a Guid. Otherwise the unscoped overload is used.
            devicesTask = Guid.TryParse(_runtime.State.Snapshot.OfflineLicense?.InstallationId, out var installationId)
                ? _runtime.Api.GetDevicesAsync(installationId, cancellation)
                : _runtime.Api.GetDevicesAsync(cancellation);

            entitlementTask = synchronized is null
                ? _runtime.Api.GetEntitlementsAsync(cancellation)
                : Task.FromResult(synchronized);

            membershipsTask = _runtime.Api.GetMyMembershipsAsync(cancellation);
        }

        // A catalog failure keeps the previous catalog and records a message instead of throwing.
        try { _catalog = await catalogTask.ConfigureAwait(false); }
        catch (Exception) { _activeOperation = StringTable.GetString324(); }

        if (accountTask is not null)
        {
            // These three awaits share one catch. If the account request fails, the entitlement
            // and memberships keep their previous values.
            try
            {
                _account = await accountTask.ConfigureAwait(false);
                _authorizationSnapshot = await entitlementTask!.ConfigureAwait(false);
                _memberships = await membershipsTask!.ConfigureAwait(false);
            }
            catch (Exception) { _activeOperation = StringTable.GetString325(); }

            // The phone label is read at most once per sign-in, because sign-out resets _phone to
            // null.
            if (_phone is null)
            {
                try { _phone = await _runtime.ReadPhoneLabelAsync(cancellation).ConfigureAwait(false); }
                catch (Exception) { }
            }

            // Unlike the other lists, a device-list failure resets the list to empty rather than
            // keeping the old one.
            try { _devices = await devicesTask!.ConfigureAwait(false); }
            catch (Exception) { _devices = []; }
        }

        if (trialTask is not null)
        {
            try { _trialUses = await trialTask.ConfigureAwait(false); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Requires a runtime, an order and a payment attempt. Exceptions reach the caller. After
    /// polling, the order is read again so its payment and fulfillment statuses are current, and a
    /// fulfilled order triggers an authorization sync and a device authorization for this computer.
    /// </summary>
    private async Task SyncPaymentAsync(CancellationToken cancellation)
    {
        var poll = await _runtime!.Api.QueryPaymentAsync(_orderView!.Id, _paymentAttemptView!.Id, cancellation).ConfigureAwait(false);
        _paymentAttemptView = poll.Attempt;
        _orderView = await _runtime.Api.GetOrderAsync(_orderView.Id, cancellation).ConfigureAwait(false);
        _requiresReview = poll.RequiresOperatorReview;
        if (_orderView.FulfillmentStatus == StringTable.GetString145())
        {
            await _runtime.SynchronizeAuthorizationAsync(cancellation).ConfigureAwait(false);
            await _runtime.EnsureDeviceAuthorizationAsync(DeviceName, true, cancellation).ConfigureAwait(false);
        }
        _activeOperation = StringTable.GetString16();
    }

    /// <summary>
    /// Reads only cached fields and makes no network calls. Every status not listed below,
    /// including a missing runtime, maps to GetString131.
    /// </summary>
    public object Snapshot()
    {
        var state = _runtime?.State.Snapshot;
        var signedIn = _runtime?.IsSignedIn == true;
        var perpetual = state?.Entitlement?.IsPerpetual == true || state?.OfflineLicense?.IsPerpetual == true;
        var status = state?.CommercialStatus switch
        {
            CommercialEntitlementStatus.Active => StringTable.GetString126(),
            CommercialEntitlementStatus.Expiring => StringTable.GetString127(),
            CommercialEntitlementStatus.GraceReadonly => StringTable.GetString128(),
            CommercialEntitlementStatus.Expired => StringTable.GetString129(),
            CommercialEntitlementStatus.Revoked => StringTable.GetString130(),
            _ => StringTable.GetString131()
        };
        // The online entitlement's end date takes precedence over the offline license's end date.
        var expiry = state?.Entitlement?.MembershipUntil ?? state?.OfflineLicense?.MembershipUntil;
        // A tampered result overrides the diagnostics, the notice and the subscribed flag, and it
        // blocks buying.
        var tampered = IntegrityMarker.IsTampered(Profile.Code);
        var diagnostics = tampered ? StringTable.GetString132() : (string.IsNullOrEmpty(_activeOperation) ? _lastOperation : _activeOperation);
        var featureAllowed = !tampered && Profile.Features.Any(IsFeatureAllowed);
        // There are three cases. A permitted feature with an offline license shows a text that
        // depends on the network state, followed by the license expiry. A signed-in user whose
        // status text is one of three values gets a message chosen by substrings of the runtime's
        // authorization failure. Everything else gets GetString16.
        var detail = tampered ? StringTable.GetString16()
            : featureAllowed && state?.OfflineLicense is { } offline
                ? (state.Network == NetworkState.Offline ? StringTable.GetString134() : StringTable.GetString133()) + StringTable.GetString135() + FormatTime(offline.ExpiresAt)
                : signedIn && (status == StringTable.GetString127() || status == StringTable.GetString126() || status == StringTable.GetString128())
                    ? _runtime?.AuthorizationFailureMessage?.Contains(StringTable.GetString92(), StringComparison.Ordinal) == true ? StringTable.GetString139() : _runtime?.AuthorizationFailureMessage?.Contains(StringTable.GetString136(), StringComparison.Ordinal) == true ? StringTable.GetString138() : StringTable.GetString137()
                    : StringTable.GetString16();
        var smsReceipt = _smsInteraction?.Receipt;
        // A signed-in user with a known status sees either the perpetual text or the expiry.
        // Otherwise this shows GetString143, the same text FormatTime uses for null.
        var largeAction = signedIn && status != StringTable.GetString131() ? perpetual ? StringTable.GetString144() : FormatTime(expiry) : StringTable.GetString143();
        // With no trial data, the lifted comparison is false, so buying then depends only on a
        // permitted feature.
        var canBuy = !tampered && (featureAllowed || _trialUses?.Remaining > 0);
        // Read once: the browser step clears the field on another thread when it ends.
        var challenge = signedIn || _smsInteraction is not { } interaction ? null : new
        {
            available = interaction.SmsAvailable,
            terms = interaction.TermsVersion,
            sent = smsReceipt is not null,
            test = MembershipRuntime.IsTestMode && smsReceipt?.IsSimulation == true ? smsReceipt.TestCode : null,
            cooldown = smsReceipt is not null ? Math.Max(0, (int)Math.Ceiling((smsReceipt.ResendAllowedUtc - DateTimeOffset.UtcNow).TotalSeconds)) : 0,
            challenge = MembershipRuntime.IsTestMode ? smsReceipt?.ChallengeId : null
        };
        // Plans for sale are sorted by duration, with perpetual plans given int.MaxValue so they
        // sort last; for example 30, 365, then perpetual.
        var plans = signedIn ? (_catalog?.Plans.Where(value => value.IsForSale).OrderBy(value => value.IsPerpetual ? int.MaxValue : value.DurationDays).ToArray() ?? []) : [];
        // Only memberships whose product id matches a profile product are listed. Perpetual status
        // is checked before the None and Expired statuses, and any other status shows an end date.
        var membershipSummaries = signedIn ? _memberships
            .Where(value => MembershipProfile.Products.Any(product => product.Id == value.ProductId))
            .Select(value => new
            {
                product = value.ProductCode,
                name = value.DisplayName,
                state = value.IsPerpetual ? StringTable.GetString144()
                    : value.Status == CommercialEntitlementStatus.None
                        ? StringTable.GetString131()
                        : value.Status == CommercialEntitlementStatus.Expired
                            ? StringTable.GetString129()
                            : StringTable.GetString289() + FormatTime(value.ActiveUntilUtc)
            })
            .ToArray() : [];

        // Present only when signed in with both an order and an attempt cached. The state is
        // checked in a fixed order: operator review, fulfillment equal to GetString145, payment
        // equal to the same string, payment equal to GetString102 (split by whether the attempt
        // has expired), then a fallback. The amount divides minor units by 100, so 2990 becomes
        // 29.90 before formatting.
        var pending = signedIn && _orderView is not null && _paymentAttemptView is not null
            ? new
            {
                id = _orderView.Id,
                planId = _orderView.PlanId,
                attemptId = _paymentAttemptView.Id,
                expiresAt = _paymentAttemptView.ExpiresAtUtc,
                paymentStatus = _orderView.PaymentStatus,
                fulfillmentStatus = _orderView.FulfillmentStatus,
                state = _requiresReview
                    ? StringTable.GetString151()
                    : _orderView.FulfillmentStatus == StringTable.GetString145() ? StringTable.GetString150()
                    : _orderView.PaymentStatus == StringTable.GetString145() ? StringTable.GetString149()
                    : _orderView.PaymentStatus == StringTable.GetString102()
                        ? (_paymentAttemptView.ExpiresAtUtc <= DateTimeOffset.UtcNow ? StringTable.GetString148() : StringTable.GetString147())
                        : StringTable.GetString146(),
                attention = _requiresReview || _orderView.PaymentStatus == StringTable.GetString102() || _orderView.FulfillmentStatus == StringTable.GetString145(),
                qr = BuildAlipayBarcode(_paymentAttemptView),
                test = MembershipRuntime.IsTestMode,
                amount = MembershipRuntime.IsTestMode
                    ? StringTable.GetString154()
                    : StringTable.GetString152() + (_orderView.PriceMinor / 100M).ToString(StringTable.GetString153())
            }
            : null;

        return new
        {
            profile = new { code = Profile.Code, name = Profile.Name, brand = Profile.Brand, highlights = Profile.Highlights },
            testMode = MembershipRuntime.IsTestMode,
            ready = _runtime is not null,
            signedIn,
            userId = signedIn ? state?.Session?.UserId : null,
            account = signedIn ? PhoneDisplay.Format(_account?.Phone, _phone) ?? _account?.DisplayName ?? StringTable.GetString140() : null,
            status = signedIn ? status : StringTable.GetString124(),
            detail = signedIn ? perpetual ? StringTable.GetString142() : status == StringTable.GetString131() ? StringTable.GetString131() : StringTable.GetString141() : null,
            largeAction = largeAction,
            subscribed = featureAllowed,
            notice = detail,
            diagnostics = diagnostics,
            trial = _trialUses is null ? null : new { limit = _trialUses.Limit, used = _trialUses.Used, remaining = _trialUses.Remaining, receipt = _trialUses.Receipt },
            devices = signedIn ? _devices.Where(value => value.State != StringTable.GetString287()).Select(value => new { id = value.InstallationId, name = value.DisplayName, last = FormatTime(value.LastSeenUtc), current = value.IsCurrent, revoked = value.State == StringTable.GetString288() })
                .ToArray() : [],
            deviceLimit = signedIn ? _authorizationSnapshot?.DeviceLimit ?? state?.OfflineLicense?.ActiveDeviceLimit : null,
            deviceRemaining = signedIn && _devices.Count > 0 ? _devices[0].SelfServiceRemaining : null,
            canBuy,
            challenge,
            plans,
            memberships = membershipSummaries,
            pending
        };
    }

    /// <summary>
    /// Accepts only an object with the named string property, 16 to 128 characters long, made of
    /// ASCII letters, digits, '-' or '_'. A 15-character token or one containing a space yields
    /// null.
    /// </summary>
    private static string? ReadRequestToken(JsonElement payload)
    {
        if (payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty(StringTable.GetString155(), out var property)
            && property.ValueKind == JsonValueKind.String
            && property.GetString() is { Length: >= 16 and <= 128 } token
            && token.All(value => char.IsAsciiLetterOrDigit(value) || value is '-' or '_'))
            return token;
        return null;
    }

    /// <summary>
    /// A second call returns at once. The checkpoint uses a default token because the lifetime
    /// token is already cancelled at that point, and its errors are ignored so the runtime is still
    /// disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposing) return;
        _disposing = true;
        _lifetime.Cancel();
        await EndSignInAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_runtime is not null)
            {
                try { await _runtime.CheckpointAsync(default).ConfigureAwait(false); }
                catch (Exception) { }
                await _runtime.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
            _gate.Dispose();
            _lifetime.Dispose();
        }
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Passed to MembershipRuntime.CreateAsync as the browser factory. The callback publishes the
    /// interaction, signals that it was seen, then holds the login's browser step open until
    /// EndSignInAsync completes it or the token is cancelled. It depends on StartSignInAsync having
    /// already created both completion sources.
    /// </summary>
    private IBrowser OpenSmsOidcBrowser(Uri startUri) => new SmsOidcBrowser(startUri, async (interaction, cancellation) =>
    {
        _smsInteraction = interaction;
        _interactionObserved!.TrySetResult();
        try
        {
            await _interactionCompleted!.Task.WaitAsync(cancellation).ConfigureAwait(false);
        }
        finally
        {
            _smsInteraction = null;
        }
    });

    /// <summary>
    /// A QR code is produced only outside test mode, for an unexpired attempt whose environment,
    /// provider, channel and status match fixed strings, and whose CodeUrl is an absolute URI with
    /// the expected scheme and host. The result is a PNG at 8 pixels per module with medium error
    /// correction, base64-encoded after a GetString163 prefix. Anything else yields null.
    /// </summary>
    private static string? BuildAlipayBarcode(ProductPaymentAttemptView payment)
    {
        if (!MembershipRuntime.IsTestMode
            && payment.Environment == StringTable.GetString157()
            && payment.Provider == StringTable.GetString158()
            && payment.Channel == StringTable.GetString159()
            && payment.Status == StringTable.GetString160()
            && payment.ExpiresAtUtc > DateTimeOffset.UtcNow
            && Uri.TryCreate(payment.CodeUrl, UriKind.Absolute, out var parsed)
            && parsed.Scheme == StringTable.GetString161()
            && parsed.Host == StringTable.GetString162())
        {
            using var qrGenerator = new QRCodeGenerator();
            using var qrCode = qrGenerator.CreateQrCode(payment.CodeUrl, QRCodeGenerator.ECCLevel.M);
            using var png = new PngByteQRCode(qrCode);
            return StringTable.GetString163() + Convert.ToBase64String(png.GetGraphic(8));
        }
        return null;
    }

    /// <summary>
    /// Returns false until the runtime has been created.
    /// </summary>
    private bool IsFeatureAllowed(string feature) => _runtime?.FeatureGate.Allows(feature) == true;

    /// <summary>
    /// On Windows a string value is read from the 64-bit view of the local-machine registry. If it
    /// is missing or blank, a file under LocalApplicationData is used instead. The result is
    /// SHA-256 over a prefix, the product code, a separator and the lowercased identifier, so each
    /// product gets its own 64-character lowercase hex key for the same machine.
    /// </summary>
    private string DeriveDeviceKey()
    {
        string identifier = StringTable.GetString16();
        if (OperatingSystem.IsWindows())
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(StringTable.GetString164());
            identifier = key?.GetValue(StringTable.GetString165()) as string ?? StringTable.GetString16();
        }
        if (string.IsNullOrWhiteSpace(identifier))
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                StringTable.GetString3(), StringTable.GetString166());
            // If reading the file fails, the identifier keeps its blank value, so the length check
            // below replaces it.
            try { identifier = File.ReadAllText(path).Trim(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // An identifier shorter than 16 characters after trimming is replaced by a new Guid.
            // Saving it is attempted, with IO and permission errors ignored, so if the save fails
            // the next process derives a different key.
            if (identifier.Length < 16)
            {
                identifier = Guid.NewGuid().ToString(StringTable.GetString167());
                try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, identifier); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            StringTable.GetString168() + Profile.Code + StringTable.GetString169() + identifier.Trim().ToLowerInvariant()))).ToLowerInvariant();
    }

    /// <summary>
    /// Converts to local time and formats with the invariant culture. A null value yields
    /// GetString143.
    /// </summary>
    private static string FormatTime(DateTimeOffset? value) => value?.ToLocalTime().ToString(StringTable.GetString156(), CultureInfo.InvariantCulture) ?? StringTable.GetString143();
}
