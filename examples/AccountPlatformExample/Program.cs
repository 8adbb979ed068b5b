// A desktop product's part in using the account platform client: register the product, wire the
// HTTP and Windows clients, sign in, and walk through account, catalogue, trial, devices, features,
// billing and sign-out, printing what the server answered at each step.
//   dotnet run --project examples/AccountPlatformExample -- http://127.0.0.1:5080 alice
using System.Net.Http.Json;
using System.Text.Json;
using AccountPlatform.Client.Core;
using AccountPlatform.Client.Http;
using AccountPlatform.Client.Security;
using AccountPlatform.Client.Windows;
using Duende.IdentityModel.OidcClient.Browser;
using Microsoft.Extensions.DependencyInjection;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: AccountPlatformExample <authority> <user>");
    return 2;
}

var authority = new Uri(args[0]);
var productId = Guid.Parse("7d4f1f3e-1c2b-4a5d-9e8f-0a1b2c3d4e5f");
const string ClientId = "demo-desktop", Environment = "Development";

// The offline-licence verifier trusts the keys that the platform publishes.
using var http = new HttpClient { BaseAddress = authority };
var document = await http.GetFromJsonAsync<JsonElement>("v1/license-keys");
var keys = document.GetProperty("keys").EnumerateArray().ToDictionary(key => key.GetProperty("kid").GetString()!, key => key.GetProperty("public_key_pem").GetString()!);
var verifier = new JwsOfflineLicenseVerifier(document.GetProperty("issuer").GetString()!, ClientId, Environment, keys);

var state = new ClientStateManager().RegisterProduct(
    new ProductDefinition(new ProductContext(productId.ToString("D"), ClientId, Environment), ["view"], ["export", "sync"]), verifier);
var options = new ProductOidcOptions
{
    Authority = authority, RedirectUri = new Uri("http://127.0.0.1:7890/callback"), ClientId = ClientId, ProductId = productId,
    ProductCode = "demo", Environment = Environment, Browser = new RedirectBrowser(),
};
await using var services = new ServiceCollection().AddSingleton(state).AddAccountPlatformHttpClient(options).AddAccountPlatformWindowsClient().BuildServiceProvider();
var session = services.GetRequiredService<ProductOidcSession>();
var api = services.GetRequiredService<ProductApiClient>();
var devices = services.GetRequiredService<WindowsDeviceLicenseClient>();

var identity = await session.SignInAsync();
Console.WriteLine($"signed in: user {identity.UserId}, session {identity.SessionId}");
await Step("me", async () => { var me = await api.GetMeAsync(); return $"{me.DisplayName} (expected {args[1]})"; });
await Step("memberships", async () => $"{(await api.GetMyMembershipsAsync()).Count} membership(s)");
var catalog = await api.GetPlansAsync();
Console.WriteLine($"plans: {string.Join(", ", catalog.Plans.Select(plan => $"{plan.Code} {plan.PriceMinor / 100.0:0.00} {plan.Currency}"))}");
await Step("entitlement", async () => Describe(await api.GetEntitlementsAsync()));
await Step("claim trial", async () => Describe(await api.ClaimTrialAsync("example-trial")));
var deviceKey = "example-device";
await Step("trial uses", async () => { var uses = await api.GetTrialUsesAsync(deviceKey); return $"{uses.Used}/{uses.Limit} used"; });
await Step("consume trial use", async () => { var uses = await api.ConsumeTrialUseAsync(deviceKey, Guid.NewGuid().ToString("N")); return $"{uses.Remaining} left, receipt {uses.Receipt}"; });
await Step("authorize this device", async () => (await devices.EnsureAuthorizedAsync("example computer")).ApplyResult.Status.ToString());
foreach (var feature in new[] { "view", "export", "sync" })
    Console.WriteLine($"feature {feature}: {state.EvaluateFeature(feature).Status}");
var order = await api.CreateOrderAsync(catalog.Plans[0].PlanId, catalog.Plans[0].Revision, "example-order", acceptTerms: true);
Console.WriteLine($"order {order.Id}: {order.Status}, payment {order.PaymentStatus}");
await Step("payment attempt", async () =>
{
    var attempt = await api.CreatePaymentAttemptAsync(order.Id, "qr", "example-payment");
    var query = await api.QueryPaymentAsync(order.Id, attempt.Id);
    return $"{attempt.AmountMinor / 100.0:0.00} {attempt.Currency} {query.Attempt.Status}, order {query.PaymentStatus}";
});
await Step("refund preview", async () => { var preview = await api.PreviewRefundAsync(order.Id); return $"{preview.AmountMinor / 100.0:0.00} {preview.Currency}, {preview.RemovedDays} day(s) removed"; });
await Step("devices", async () => string.Join(", ", (await api.GetDevicesAsync()).Select(device => $"{device.DisplayName} ({device.State})")));
await devices.SignOutAsync();
Console.WriteLine($"signed out: session {(session.HasSession ? "kept" : "cleared")}");
return 0;

static string Describe(ProductEntitlementView value) =>
    $"{value.Status} v{value.Version} until {value.ActiveUntilUtc?.ToString("u") ?? "-"} [{string.Join(", ", value.FeatureCodes)}]{(value.IsReplay ? " (replay)" : "")}";

static async Task Step(string name, Func<Task<string>> step)
{
    try { Console.WriteLine($"{name}: {await step()}"); }
    catch (ProductApiException refused) { Console.WriteLine($"{name}: refused, {refused.Code} ({(int)refused.StatusCode}): {refused.Message}"); }
}

/// <summary>
/// The host's part of the sign-in browser: asks for the authorize URL without following redirects
/// and hands the redirect back to the OpenID Connect client.
/// </summary>
sealed class RedirectBrowser : IBrowser
{
    public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
    {
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await client.GetAsync(options.StartUrl, cancellationToken).ConfigureAwait(false);
        return response.Headers.Location is { } location
            ? new BrowserResult { ResultType = BrowserResultType.Success, Response = location.AbsoluteUri }
            : new BrowserResult { ResultType = BrowserResultType.HttpError, Error = ((int)response.StatusCode).ToString() };
    }
}
