// Stand-in for the release site (release-host.example and its www. and dl. names), which cannot be
// had here. It serves, over HTTPS on 127.0.0.1:443, the signed release manifest of one product and
// version, its signature, and the files that `serve` made: the installer, a patch from an older
// version and a large file. The manifest is computed at start from those files and signed with the
// stand-in update-signing key, over the exact bytes served. Files are served with byte ranges, at
// a limited rate so that a download can be watched and paused.
//
//   dotnet run --project stubs/ReleaseServer -- --site DIR --product strovo --version 2.0.0 [--from 1.0.0]
//     --key update-key.pem --cert server.pem --cert-key server-key.pem [--rate BYTES_PER_SECOND]
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration;
string site = Path.GetFullPath(settings["site"]!), product = settings["product"]!, version = settings["version"]!;
string? from = settings["from"];
long rate = long.Parse(settings["rate"] ?? "8000000");
var certificate = X509Certificate2.CreateFromPemFile(settings["cert"]!, settings["cert-key"]);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(System.Net.IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var json = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
FileEntry Entry(string name)
{
    using var stream = File.OpenRead(Path.Combine(site, name));
    return new(name, "https://dl.release-host.example/files/" + name, Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(), stream.Length);
}

var large = Entry($"model-{version}.bin");
var manifest = JsonSerializer.SerializeToUtf8Bytes(new
{
    product,
    version,
    notes = $"Stand-in release {version}.",
    signed_at = DateTime.UtcNow.ToString("o"),
    expires_at = DateTime.UtcNow.AddDays(7).ToString("o"),
    files = new[] { Entry($"setup-{version}.exe") },
    large_files = new[] { new { path = "data/model.bin", large.Url, large.Sha256, large.Size } },
    patches = from is null ? [] : new[] { new { from, file = Entry($"patch-{from}-{version}.exe"), remove_large = Array.Empty<string>() } },
}, json);
using var key = ECDsa.Create();
key.ImportFromPem(File.ReadAllText(settings["key"]!));
var signature = JsonSerializer.SerializeToUtf8Bytes(new
{
    alg = "ES256",
    kid = "lanlemex-update-main-2026",
    sig = Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)),
});

app.MapGet($"/releases/{product}/latest.json", () => Results.Bytes(manifest, "application/json"));
app.MapGet($"/releases/{product}/latest.json.sig", () => Results.Bytes(signature, "application/json"));
app.MapGet("/files/{name}", async (HttpContext http, string name) =>
{
    var path = Path.Combine(site, Path.GetFileName(name));
    if (!File.Exists(path)) { http.Response.StatusCode = 404; return; }
    await using var file = File.OpenRead(path);
    // "bytes=N-" resumes from N; anything else sends the whole file.
    var range = http.Request.Headers.Range.ToString();
    long start = range.StartsWith("bytes=", StringComparison.Ordinal) && long.TryParse(range[6..].TrimEnd('-'), out var first) && first < file.Length ? first : 0;
    if (start > 0)
    {
        http.Response.StatusCode = 206;
        http.Response.Headers.ContentRange = $"bytes {start}-{file.Length - 1}/{file.Length}";
    }
    http.Response.ContentLength = file.Length - start;
    file.Position = start;
    var buffer = new byte[64 * 1024];
    var clock = System.Diagnostics.Stopwatch.StartNew();
    long sent = 0;
    int count;
    while ((count = await file.ReadAsync(buffer, http.RequestAborted)) > 0)
    {
        await http.Response.Body.WriteAsync(buffer.AsMemory(0, count), http.RequestAborted);
        sent += count;
        // Held to the rate: wait until the bytes sent so far are due.
        var due = TimeSpan.FromSeconds((double)sent / rate) - clock.Elapsed;
        if (due > TimeSpan.Zero) await Task.Delay(due, http.RequestAborted);
    }
});

Console.WriteLine($"serving {product} {version}{(from is null ? "" : " with a patch from " + from)} on https://release-host.example/");
app.Run();

record FileEntry(string Name, string Url, string Sha256, long Size);
