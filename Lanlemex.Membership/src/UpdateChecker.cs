/*
 * Checks a release server for a newer product version, and checks installed files against a signed
 * per-version file list. Both paths fetch a manifest and its detached signature together under one
 * timeout. They accept the pair only when Verify succeeds with a key from the trusted key map, and
 * only then read the JSON. For update checks, Compare builds the result and ShouldShow keeps a
 * per-product marker file, so a manifest older than the last one seen is reported like a bad one.
 * CompareFiles hashes each listed file under the install root. Failures come back as result values
 * rather than exceptions, except in the public Compare, which throws on unparsable versions.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Text;

namespace Lanlemex.Membership;

/// <summary>
/// Checks the release site for a new release and verifies the installed files.
/// Every manifest comes with a signature file, which is verified against the
/// public keys compiled into the client. A manifest with no signature, a bad
/// signature, or an unreadable shape never surfaces an update.
/// This only NOTIFIES. The caller never downloads, installs or restarts
/// anything; the user downloads and runs the installer themselves.
/// </summary>
public sealed class UpdateChecker
{
    /// <summary>
    /// Fallback base when no base URL is passed outside test mode, and whenever ResolveBaseUrl
    /// rejects its input.
    /// </summary>
    public const string DefaultBaseUrl = "https://releases.example/releases/";

    /// <summary>The site's download page.</summary>
    public const string DefaultDownloadUrl = "https://releases.example/download/";
    /// <summary>
    /// Read only when MembershipRuntime.IsTestMode is set and the constructor got no explicit base
    /// URL.
    /// </summary>
    public const string BaseUrlVariable = "LANLEMEX_UPDATE_BASE_URL";

    // Two manifest files are read per check; the signature file is a few
    // hundred bytes, so its size limit is purely a sanity bound.
    private const int ManifestMaxBytes = 256 * 1024;
    private const int SignatureMaxBytes = 4096;
    /// <summary>
    /// Release notes longer than this are cut to this many characters, followed by a newline and an
    /// ellipsis.
    /// </summary>
    private const int NotesMaxCharacters = 4000;

    public const string TextOffline = "暂时连不上更新服务，请检查网络后重试。";
    public const string TextInvalid = "更新信息校验失败，请稍后再试。";
    public const string TextUnavailable = "更新服务暂时不可用，请稍后再试。";
    public const string TextTampered =
        "软件文件已损坏或被修改，请从官网重新下载安装。会员功能在重新安装前暂停使用，其他功能照常。";
    public const string TextError = "暂时无法检查更新，请稍后再试。";

    // Size limit of the integrity manifest, also the buffer size used while hashing files.
    private const int FileMaxBytes = 1024 * 1024;
    /// <summary>
    /// An integrity manifest listing more entries than this yields the unverified code.
    /// </summary>
    private const int FileListMaxEntries = 4000;

    /// <summary>
    /// When null, each check builds a default HttpClient. When set, clients are created with
    /// disposeHandler false, so one handler serves many checks and stays owned by the caller.
    /// </summary>
    private readonly HttpMessageHandler? _handler;
    private readonly Uri _baseUrl;
    /// <summary>
    /// Maps a key id to a base64 SubjectPublicKeyInfo; Verify looks up the signature file's keyId
    /// here.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _keys;
    /// <summary>
    /// Bounds both downloads of one check together through a linked cancellation source;
    /// HttpClient's own timeout is switched off.
    /// </summary>
    private readonly TimeSpan _timeout;
    /// <summary>
    /// Holds one "&lt;product&gt;.seen" marker per product, written by ShouldShow.
    /// </summary>
    private readonly string _stateDirectory;
    /// <summary>
    /// Supplies the current time for the manifest validity window, so it can be replaced in tests.
    /// </summary>
    private readonly TimeProvider _clock;

    /// <summary>
    /// Product codes must match this before they are used in request paths or marker file names.
    /// </summary>
    private static readonly Regex ProductCodePattern =
        new(StringTable.GetString227(), RegexOptions.CultureInvariant);

    /// <summary>Hosts a link taken from a manifest may point at.</summary>
    public static readonly IReadOnlySet<string> AllowedHosts =
        new HashSet<string>(StringComparer.Ordinal)
        {
            StringTable.GetString228(),
            StringTable.GetString229(),
            StringTable.GetString230(),
        };

    public UpdateChecker(
        Uri? baseUrl = null,
        IReadOnlyDictionary<string, string>? keys = null,
        TimeSpan? timeout = null,
        HttpMessageHandler? handler = null,
        string? stateDirectory = null,
        TimeProvider? clock = null)
    {
        // An explicit base URL always wins; the environment variable is consulted only in test
        // mode.
        _baseUrl = baseUrl
            ?? (MembershipRuntime.IsTestMode
                ? ResolveBaseUrl(Environment.GetEnvironmentVariable(BaseUrlVariable))
                : new Uri(DefaultBaseUrl));
        // Without a trailing slash, resolving a relative name against the base replaces its last
        // segment. A base ending in "/releases" would then resolve files beside that folder
        // instead of inside it.
        if (!_baseUrl.AbsoluteUri.EndsWith('/'))
        {
            _baseUrl = new Uri(_baseUrl.AbsoluteUri + "/");
        }
        _keys = keys ?? UpdateSigningKeys.Trusted;
        _timeout = timeout ?? TimeSpan.FromSeconds(8);
        _handler = handler;
        _stateDirectory = stateDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            StringTable.GetString3(),
            StringTable.GetString196());
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Accepts https, or plain http only on a loopback host, with no query or fragment. Blank,
    /// relative or other input, such as http on a non-loopback host, falls back to the default
    /// base.
    /// </summary>
    public static Uri ResolveBaseUrl(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)
            && Uri.TryCreate(value.Trim(), UriKind.Absolute, out var candidate)
            && (candidate.Scheme == Uri.UriSchemeHttps
                || (candidate.Scheme == Uri.UriSchemeHttp && candidate.IsLoopback))
            && string.IsNullOrEmpty(candidate.Query)
            && string.IsNullOrEmpty(candidate.Fragment))
        {
            return candidate;
        }

        return new Uri(DefaultBaseUrl);
    }

    /// <summary>
    /// Fetches the product's release manifest plus its signature, verifies the signature and
    /// compares the manifest's version against <paramref name="currentVersion"/>.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(
        string productCode,
        string currentVersion,
        CancellationToken cancellationToken = default)
    {
        // A null version becomes empty, which TryParseVersion rejects.
        var version = (currentVersion ?? string.Empty).Trim();
        // Bad input gives the same status and message pair as the catch-all exception branch
        // below.
        if (!ProductCodePattern.IsMatch(productCode ?? string.Empty) || !TryParseVersion(version, out _))
        {
            return new UpdateCheckResult(
                StringTable.GetString330(), StringTable.GetString331(), version,
                null, null, null, null, StringTable.GetString209(), null,
                null, null, null, null, null, null, null);
        }

        try
        {
            // Cancels when either the caller's token fires or the timeout elapses.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(_timeout);
            using var client = _handler is null ? new HttpClient() : new HttpClient(_handler, disposeHandler: false);
            // Infinite, so only the linked token above limits the requests.
            client.Timeout = Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.UserAgent.ParseAdd(StringTable.GetString332());
            // Escaping keeps the product code a single path segment under the base URL.
            var manifestUri = new Uri(_baseUrl, Uri.EscapeDataString(productCode!) + StringTable.GetString333());
            var signatureUri = new Uri(_baseUrl, Uri.EscapeDataString(productCode!) + StringTable.GetString334());
            // Both requests start before either is awaited, so they run concurrently.
            var manifestTask = FetchAsync(client, manifestUri, ManifestMaxBytes, cts.Token);
            var signatureTask = FetchAsync(client, signatureUri, SignatureMaxBytes, cts.Token);
            var manifest = await manifestTask.ConfigureAwait(false);
            var signature = await signatureTask.ConfigureAwait(false);
            // Null means a non-success status or a body over its size limit.
            if (manifest is null || signature is null)
            {
                return new UpdateCheckResult(
                    StringTable.GetString335(), StringTable.GetString336(), version,
                    null, null, null, null, StringTable.GetString209(), null,
                    null, null, null, null, null, null, null);
            }

            // The signature covers the raw downloaded bytes, so it is checked before any of the
            // manifest is parsed.
            if (!Verify(manifest, signature, _keys))
            {
                return new UpdateCheckResult(
                    StringTable.GetString207(), StringTable.GetString208(), version,
                    null, null, null, null, StringTable.GetString209(), null,
                    null, null, null, null, null, null, null);
            }

            // generatedAt comes back from Compare for the freshness check below.
            var result = Compare(manifest, productCode!, version, _clock.GetUtcNow(), out var generatedAt);
            // Only the statuses Compare returns for an equal-or-older manifest version
            // (GetString7) and a newer one (GetString6) pass through the marker. A manifest older
            // than the last one seen is then reported exactly like a badly signed one.
            if ((result.Status == StringTable.GetString7() || result.Status == StringTable.GetString6())
                && !ShouldShow(productCode!, generatedAt))
            {
                return new UpdateCheckResult(
                    StringTable.GetString207(), StringTable.GetString208(), version,
                    null, null, null, null, StringTable.GetString209(), null,
                    null, null, null, null, null, null, null);
            }

            return result;
        }
        catch (Exception ex) when (MembershipErrorText.IsNetworkFailure(ex))
        {
            // Exceptions that MembershipErrorText.IsNetworkFailure accepts get their own status;
            // every other exception falls to the next handler.
            return new UpdateCheckResult(
                StringTable.GetString337(), StringTable.GetString338(), version,
                null, null, null, null, StringTable.GetString209(), null,
                null, null, null, null, null, null, null);
        }
        catch (Exception)
        {
            // Any other exception yields the same result as invalid input.
            return new UpdateCheckResult(
                StringTable.GetString330(), StringTable.GetString331(), version,
                null, null, null, null, StringTable.GetString209(), null,
                null, null, null, null, null, null, null);
        }
    }

    /// <summary>
    /// Fetches the install manifest of <paramref name="currentVersion"/> plus its signature and
    /// compares it against the files inside <paramref name="installRoot"/>. Unusable input, a
    /// missing or badly signed manifest, or any failure yields the unverified code and no paths;
    /// only files not matching a verified manifest report tampering.
    /// </summary>
    public async Task<(string Code, IReadOnlyList<string> Paths)> CheckIntegrityAsync(
        string productCode,
        string currentVersion,
        string installRoot,
        CancellationToken cancellationToken = default)
    {
        var version = (currentVersion ?? string.Empty).Trim();
        // The version is placed unescaped into the request path, so it must be digits and dots
        // only. "1.2.0-beta" or "v1.2" pass TryParseVersion but are refused here.
        if (!ProductCodePattern.IsMatch(productCode ?? string.Empty)
            || !TryParseVersion(version, out _)
            || version.Any(static c => !char.IsAsciiDigit(c) && c != '.')
            || string.IsNullOrWhiteSpace(installRoot)
            || !Directory.Exists(installRoot))
        {
            return (StringTable.GetString199(), Array.Empty<string>());
        }

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(_timeout);
            using var client = _handler is null ? new HttpClient() : new HttpClient(_handler, disposeHandler: false);
            client.Timeout = Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.UserAgent.ParseAdd(StringTable.GetString332());
            // The signature file's name is the manifest's name plus a further suffix.
            var pair = Uri.EscapeDataString(productCode!) + StringTable.GetString339() + version + StringTable.GetString25();
            // The integrity list may be larger than a release manifest, so it uses the 1 MiB
            // FileMaxBytes limit instead of ManifestMaxBytes.
            var manifestTask = FetchAsync(client, new Uri(_baseUrl, pair), FileMaxBytes, cts.Token);
            var signatureTask = FetchAsync(client, new Uri(_baseUrl, pair + StringTable.GetString340()), SignatureMaxBytes, cts.Token);
            var manifest = await manifestTask.ConfigureAwait(false);
            var signature = await signatureTask.ConfigureAwait(false);
            if (manifest is null || signature is null || !Verify(manifest, signature, _keys))
            {
                return (StringTable.GetString199(), Array.Empty<string>());
            }

            // Hashing every shipped file is disk work, so it runs off the caller's thread.
            return await Task.Run(() => CompareFiles(manifest, productCode!, version, installRoot), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Covers timeouts, cancellation and JSON parse errors thrown inside CompareFiles; all
            // of them report unverified.
            return (StringTable.GetString199(), Array.Empty<string>());
        }
    }

    /// <summary>
    /// The files whose size or hash differs from the signed manifest, plus files that are
    /// missing. A manifest for another release or of an unreadable shape yields the
    /// unverified code and no paths.
    /// </summary>
    public static (string Code, IReadOnlyList<string> Paths) CompareFiles(
        byte[] manifest,
        string productCode,
        string version,
        string installRoot)
    {
        // No signature check happens here, so bytes passed in directly must already have gone
        // through Verify. Parse errors propagate to the caller.
        using var document = JsonDocument.Parse(manifest, new JsonDocumentOptions { MaxDepth = 8 });
        var root = document.RootElement;

        // A different release than the one the user is running, or an unreadable shape, so nothing to compare.
        if (root.ValueKind != JsonValueKind.Object
            || (Str(root, "product") != productCode)
            || (Str(root, "version") != version)
            || !root.TryGetProperty("files", out var files)
            || files.ValueKind != JsonValueKind.Array
            || files.GetArrayLength() > FileListMaxEntries
            || files.GetArrayLength() == 0)
        {
            return (StringTable.GetString199(), Array.Empty<string>());
        }

        // The root is normalised to exactly one trailing separator, so the prefix test below
        // cannot match a sibling folder. For root "app", a path under "app2" does not start with
        // "app" plus a separator.
        var fullRoot = Path.GetFullPath(installRoot).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        var altered = new List<string>();
        foreach (var entry in files.EnumerateArray())
        {
            // One malformed entry voids the whole comparison rather than being skipped.
            if (entry.ValueKind != JsonValueKind.Object)
            {
                return (StringTable.GetString199(), Array.Empty<string>());
            }

            var path = Str(entry, "path");
            var hash = Str(entry, "sha256");
            // A hex SHA-256 is 64 characters. Rooted paths are refused, and size must be an
            // integer.
            if (path is null || hash is null || hash.Length != 64 || Path.IsPathRooted(path)
                || !entry.TryGetProperty("size", out var sizeElement) || !sizeElement.TryGetInt64(out var size))
            {
                return (StringTable.GetString199(), Array.Empty<string>());
            }

            // GetFullPath resolves "..", so an entry like "../x" lands outside the root and fails
            // the prefix test.
            var full = Path.GetFullPath(Path.Combine(fullRoot, path));
            if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            {
                return (StringTable.GetString199(), Array.Empty<string>());
            }

            var info = new FileInfo(full);
            // Missing files and size mismatches are recorded without hashing.
            if (!info.Exists || info.Length != size)
            {
                altered.Add(path);
                continue;
            }

            // Sharing read, write and delete lets files that another process holds open still be
            // hashed.
            using var stream = new FileStream(
                full, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, FileMaxBytes);
            // ToHexString yields uppercase, so the case-insensitive compare accepts either case in
            // the manifest.
            if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(hash, StringComparison.OrdinalIgnoreCase))
            {
                altered.Add(path);
            }
        }

        // Paths are reported as written in the manifest, relative to the install root.
        return (altered.Count == 0 ? StringTable.GetString26() : StringTable.GetString5(), altered);
    }

    /// <summary>
    /// Returns null for a non-success status or an oversized body. Network errors and cancellation
    /// throw, and the callers catch them.
    /// </summary>
    private static async Task<byte[]?> FetchAsync(HttpClient client, Uri uri, int limit, CancellationToken cancellationToken)
    {
        // Reading headers first lets Content-Length reject an oversized body before it is
        // downloaded.
        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        // When the header is absent, the size check falls to counting bytes below.
        if (response.Content.Headers.ContentLength is { } length && length > limit)
        {
            return null;
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16384];
        int read;
        // Bytes are counted as they arrive, because the header may be missing or wrong. With a
        // 4096 limit, chunks of 4000 and then 200 give 4200 > 4096, so null is returned before the
        // second chunk is stored.
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > limit)
            {
                return null;
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Checks the ES256 signature file against the manifest bytes, using the trusted
    /// public key the signature file names.
    /// </summary>
    public static bool Verify(byte[] manifest, byte[] signatureFile, IReadOnlyDictionary<string, string> trusted)
    {
        try
        {
            // The signature file is a small JSON object with algorithm, keyId and signature
            // fields.
            using var document = JsonDocument.Parse(signatureFile, new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Only ES256 is accepted. A non-string value makes GetString throw
            // InvalidOperationException, which is caught below.
            if (!root.TryGetProperty("algorithm", out var algorithm) || algorithm.GetString() != "ES256")
            {
                return false;
            }

            // An unknown key id fails verification.
            if (!root.TryGetProperty("keyId", out var identity)
                || identity.GetString() is not { } keyId
                || !trusted.TryGetValue(keyId, out var spki))
            {
                return false;
            }

            if (!root.TryGetProperty("signature", out var signature) || signature.GetString() is not { } base64)
            {
                return false;
            }

            // The signature must decode to 64 bytes: r and s as 32-byte halves in IEEE P1363 form
            // for P-256.
            var bytes = Convert.FromBase64String(base64);
            if (bytes.Length != 64)
            {
                return false;
            }

            using var ecdsa = ECDsa.Create();
            // A malformed trusted key throws FormatException or CryptographicException, which
            // turns into false.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spki), out _);
            // Rejects keys on curves other than 256-bit ones.
            if (ecdsa.KeySize != 256)
            {
                return false;
            }

            // Verifies over the exact manifest bytes, so any change, even whitespace, fails.
            return ecdsa.VerifyData(manifest, bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException or InvalidOperationException)
        {
            // Only these exception types become false; any other propagates to the caller.
            return false;
        }
    }

    /// <summary>
    /// Every rejection here returns the GetString207/208 pair, the same one CheckAsync returns for
    /// a bad signature.
    /// </summary>
    private static UpdateCheckResult Compare(
        byte[] manifest,
        string productCode,
        string currentVersion,
        DateTimeOffset now,
        out DateTimeOffset generatedAt)
    {
        // generatedAt stays at its default on every early rejection.
        generatedAt = default;
        JsonDocument document;
        // Parse errors are caught here and turned into a result.
        try { document = JsonDocument.Parse(manifest, new JsonDocumentOptions { MaxDepth = 16 }); }
        catch (JsonException)
        {
            return new UpdateCheckResult(
                StringTable.GetString207(), StringTable.GetString208(), currentVersion,
                null, null, null, null, StringTable.GetString209(), null,
                null, null, null, null, null, null, null);
        }
        // Disposes the document on every return path.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new UpdateCheckResult(
                    StringTable.GetString207(), StringTable.GetString208(), currentVersion,
                    null, null, null, null, StringTable.GetString209(), null,
                    null, null, null, null, null, null, null);
            }

            var product = Str(root, "product");
            var version = Str(root, "version")?.Trim();
            // The manifest must be for this product and carry a readable version.
            if (product != productCode || version is null || !TryParseVersion(version, out _))
            {
                return new UpdateCheckResult(
                    StringTable.GetString207(), StringTable.GetString208(), currentVersion,
                    null, null, null, null, StringTable.GetString209(), null,
                    null, null, null, null, null, null, null);
            }

            // A manifest whose validity window is empty or already over is refused.
            if (!TryParseUtcGeneratedAt(Str(root, StringTable.GetString210()), out generatedAt)
                || !TryParseUtcGeneratedAt(Str(root, StringTable.GetString211()), out var notUntil)
                || notUntil <= generatedAt
                || now > notUntil)
            {
                return new UpdateCheckResult(
                    StringTable.GetString207(), StringTable.GetString208(), currentVersion,
                    null, null, null, null, StringTable.GetString209(), null,
                    null, null, null, null, null, null, null);
            }

            // The manifest must list exactly one release file that passes TryReleaseFile.
            if (!TryReleaseFile(root, out var releaseName, out var releaseHash))
            {
                return new UpdateCheckResult(
                    StringTable.GetString207(), StringTable.GetString208(), currentVersion,
                    null, null, null, null, StringTable.GetString209(), null,
                    null, null, null, null, null, null, null);
            }

            // A link not on an allowed host falls back to GetString209, the value failure results
            // also use.
            var link = LanlemexUrl(Str(root, StringTable.GetString212())) ?? StringTable.GetString209();
            // An equal or lower manifest version is not offered. Current 1.3.0 against manifest
            // 1.2.9 gives a negative result, so there is no downgrade.
            if (Compare(version, currentVersion) <= 0)
            {
                // Carries the manifest version but no notes, size or release file.
                return new UpdateCheckResult(
                    StringTable.GetString7(),
                    StringTable.GetString213() + currentVersion + StringTable.GetString214(),
                    currentVersion,
                    version,
                    null, null, null, link, null,
                    null, null, null, null, null, null, null);
            }

            var notes = Str(root, "notes")?.Trim();
            if (notes is not null && notes.Length > NotesMaxCharacters)
            {
                // 5000 characters of notes become the first 4000 plus "\n…", 4002 characters in
                // all.
                notes = notes[..NotesMaxCharacters] + "\n…";
            }

            // Only a non-negative whole number counts; a fractional or string value leaves the
            // size null.
            long? size = root.TryGetProperty("installerSize", out var sizeElement)
                && sizeElement.ValueKind == JsonValueKind.Number
                && sizeElement.TryGetInt64(out var value) && value >= 0
                    ? value
                    : null;

            // Links from the manifest are shown only when they point at an allowed host.
            return new UpdateCheckResult(
                StringTable.GetString6(),
                StringTable.GetString218() + version,
                currentVersion,
                version,
                Str(root, StringTable.GetString217()),
                notes,
                LanlemexUrl(Str(root, "downloadPage")),
                link,
                size,
                null,
                null,
                releaseName,
                releaseHash,
                null,
                null,
                null);
        }
    }

    /// <summary>
    /// Parses with one exact format. AssumeUniversal treats text without an offset as UTC, and
    /// AdjustToUniversal normalises to offset zero. A null value fails. ShouldShow writes its
    /// marker in the same format, so the marker reads back.
    /// </summary>
    private static bool TryParseUtcGeneratedAt(string? value, out DateTimeOffset result) =>
        DateTimeOffset.TryParseExact(
            value, StringTable.GetString219(), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result);

    /// <summary>
    /// The single release file the manifest lists, with its hash in lowercase. Every listed
    /// file must be a plain file name with a hex SHA-256 hash and a positive size.
    /// </summary>
    private static bool TryReleaseFile(JsonElement root, out string? name, out string? hash)
    {
        name = null;
        hash = null;
        // The list must have between 1 and 200 entries.
        if (!root.TryGetProperty("files", out var files)
            || files.ValueKind != JsonValueKind.Array
            || files.GetArrayLength() is > 200 or 0)
        {
            return false;
        }

        foreach (var entry in files.EnumerateArray())
        {
            // Every entry is validated, not only the release file, and one bad entry fails the
            // manifest. A path must be a bare file name, so "sub/setup" differs from its
            // GetFileName and is refused.
            if (entry.ValueKind != JsonValueKind.Object
                || Str(entry, StringTable.GetString222()) is not { Length: > 0 and <= 200 } path
                || path != Path.GetFileName(path)
                || Str(entry, "sha256") is not { Length: 64 } entryHash
                || !entryHash.All(char.IsAsciiHexDigit)
                || !entry.TryGetProperty(StringTable.GetString223(), out var sizeElement)
                || !sizeElement.TryGetInt64(out var size)
                || size <= 0)
            {
                return false;
            }

            // A second entry with the release suffix fails the check, so exactly one release file
            // is allowed.
            if (path.EndsWith(StringTable.GetString224(), StringComparison.OrdinalIgnoreCase))
            {
                if (name is not null)
                {
                    return false;
                }

                name = path;
                // The hash is returned in lowercase whatever case the manifest used.
                hash = entryHash.ToLowerInvariant();
            }
        }

        // No entry with the release suffix means failure.
        return name is not null;
    }

    /// <summary>A manifest older than the last one seen for this product is refused.</summary>
    private bool ShouldShow(string productCode, DateTimeOffset generatedAt)
    {
        try
        {
            var marker = Path.Combine(_stateDirectory, $"{productCode}.seen");
            // A marker that cannot be parsed is treated as absent and gets overwritten.
            if (File.Exists(marker) && TryParseUtcGeneratedAt(File.ReadAllText(marker).Trim(), out var last))
            {
                // If the last seen time is 10:00 and the manifest was generated at 09:00, this
                // returns false.
                if (generatedAt < last)
                {
                    return false; // an older manifest does not reopen it
                }

                // Seeing the same manifest again shows it without rewriting the marker.
                if (generatedAt == last)
                {
                    return true;
                }
            }

            // With a newer manifest or no usable marker, the time is recorded before showing.
            Directory.CreateDirectory(_stateDirectory);
            File.WriteAllText(marker, generatedAt.ToString(StringTable.GetString219(), CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // State files are cosmetic: an unreadable marker shows the banner again.
        }

        // Also reached when marker I/O failed and the error was swallowed.
        return true;
    }

    /// <summary>
    /// Returns null for a missing property or a non-string value; a number 5 gives null.
    /// </summary>
    private static string? Str(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Returns the normalised absolute URL only for https with no user info, the default port, and
    /// a lowercased IDN host in AllowedHosts. The same host with an explicit non-default port gives
    /// null.
    /// </summary>
    public static string? LanlemexUrl(string? value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !uri.IsDefaultPort
            || !AllowedHosts.Contains(uri.IdnHost.ToLowerInvariant()))
        {
            return null;
        }

        return uri.AbsoluteUri;
    }

    public static bool TryParseVersion(string? value, out (int[] Components, string? PreRelease) version)
    {
        version = (Array.Empty<int>(), null);
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        if (trimmed.StartsWith('v') || trimmed.StartsWith('V'))
        {
            trimmed = trimmed[1..];
        }

        // Build metadata ("+...") plays no part in ordering releases.
        var plus = trimmed.IndexOf('+');
        if (plus >= 0)
        {
            trimmed = trimmed[..plus];
        }

        string? preRelease = null;
        // Only the first '-' splits, so "1.0-rc-2" has tag "rc-2".
        var separator = trimmed.IndexOf('-');
        if (separator >= 0)
        {
            preRelease = trimmed[(separator + 1)..];
            trimmed = trimmed[..separator];
            // A trailing dash with no tag, as in "1.0-", is rejected.
            if (preRelease.Length == 0)
            {
                return false;
            }
        }

        var parts = trimmed.Split('.');
        // More than four parts, as in "1.2.3.4.5", is rejected.
        if (parts.Length is < 1 or > 4)
        {
            return false;
        }

        var numbers = new int[4];
        for (var i = 0; i < parts.Length; i++)
        {
            // At most nine digits keeps each part within int. Empty parts such as "1..2" fail, and
            // NumberStyles.None rejects signs and spaces.
            if (parts[i].Length is > 9 or 0
                || !parts[i].All(static c => char.IsAsciiDigit(c))
                || !int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
            {
                return false;
            }
        }

        version = (numbers, preRelease);
        return true;
    }

    /// <summary>
    /// Throws ArgumentException when either side does not parse; callers must validate both
    /// versions first.
    /// </summary>
    public static int Compare(string a, string b)
    {
        if (!TryParseVersion(a, out var left) || !TryParseVersion(b, out var right))
        {
            throw new ArgumentException("Both versions must look like x.y.z or x.y.z-tag.");
        }

        // All four slots are compared, with missing parts already zero.
        for (var i = 0; i < 4; i++)
        {
            if (left.Components[i] != right.Components[i])
            {
                return left.Components[i].CompareTo(right.Components[i]);
            }
        }

        // Same numbers: a build with a pre-release tag ranks below a clean one.
        if (left.PreRelease is null || right.PreRelease is null)
        {
            // Clean ranks as 1 and tagged as 0. "1.0" against "1.0-rc" gives 1, and two clean
            // versions give 0.
            return (left.PreRelease is null ? 1 : 0).CompareTo(right.PreRelease is null ? 1 : 0);
        }

        // Tags compare ordinally as whole strings, so "rc.10" sorts before "rc.9" because '1' is
        // less than '9'.
        return string.CompareOrdinal(left.PreRelease, right.PreRelease);
    }
}
