// Checks an installed release against its signed install manifest, as a product does at start:
// verifies the manifest's signature with a trusted key, compares the installed files, records the
// integrity marker and prints the auto-update decision.
using System.Text.Json;
using Lanlemex.Membership;

if (args.Length != 5)
{
    Console.Error.WriteLine("usage: MembershipExample <install-folder> <manifest.json> <manifest.json.sig> <key-id> <public-key-base64>");
    return 2;
}

var (installRoot, manifestPath, signaturePath) = (args[0], args[1], args[2]);
var manifest = File.ReadAllBytes(manifestPath);
var trusted = new Dictionary<string, string> { [args[3]] = args[4] };
if (!UpdateChecker.Verify(manifest, File.ReadAllBytes(signaturePath), trusted))
{
    Console.WriteLine("signature: refused");
    return 1;
}

Console.WriteLine("signature: verified");
using var document = JsonDocument.Parse(manifest);
var product = document.RootElement.GetProperty("product").GetString()!;
var version = document.RootElement.GetProperty("version").GetString()!;
var (code, changed) = UpdateChecker.CompareFiles(manifest, product, version, installRoot);
Console.WriteLine($"integrity: {(code == Protocol.StatusTampered ? "tampered" : code == Protocol.StatusProtected ? "intact" : "unverified")}");
foreach (var path in changed) Console.WriteLine($"  changed: {path}");

IntegrityMarker.Apply(product, code, changed);
Console.WriteLine($"marker: {(IntegrityMarker.IsTampered(product) ? IntegrityMarker.PathFor(product) : "none")}");

var result = new UpdateCheckResult(UpdateCheckResult.StatusUpToDate, "", version, Integrity: code);
var decision = AutoUpdatePolicy.Decide(result, product, installRoot, DateTimeOffset.UtcNow);
Console.WriteLine($"auto-update: {decision.AutoUpdate}{(decision.AutoUpdateMessage is { } message ? " (" + message + ")" : "")}");
return 0;
