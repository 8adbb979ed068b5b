/*
 * Decides whether an update check may hand off to the updater executable, and with which action:
 * none, automatic, assisted or repair. Decide first checks the result's status. It then checks
 * that the updater sits inside the install root, exists and is trusted, and finally consults a
 * per-product retry record. Trust means both the updater and the running executable pass
 * WinVerifyTrust and share a signer thumbprint.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Lanlemex.Membership;

/// <summary>
/// Decides whether the client may hand control to the installed Lanlemex updater.
/// </summary>
public static class AutoUpdatePolicy
{
    /// <summary>The installed updater binary's exact expected name.</summary>
    public const string UpdaterFileName = "Strovo更新.exe";
    public const string TextGiveUp = "自动更新没能完成，请到官网下载新版本。";
    public const string TextRepairGiveUp = "自动修复没能完成，请到官网重新下载安装。";

    /// <summary>
    /// Production overload: retry state lives under DefaultStateRoot, the updater is looked up in
    /// the application's base directory, and test mode accepts any updater without checking
    /// signatures.
    /// </summary>
    public static UpdateCheckResult Decide(
        UpdateCheckResult result, string productCode, string? installRoot, DateTimeOffset now) =>
        Decide(
            result,
            productCode,
            installRoot,
            now,
            DefaultStateRoot,
            path => MembershipRuntime.IsTestMode || TrustedUpdaterSignature(path),
            AppContext.BaseDirectory);

    public static string DefaultStateRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Lanlemex", "Membership");

    public static UpdateCheckResult Decide(
        UpdateCheckResult result,
        string productCode,
        string? installRoot,
        DateTimeOffset now,
        string stateRoot,
        Func<string, bool> updaterTrusted,
        string updaterDirectory)
    {
        var hasRepair = result.Integrity == UpdateCheckResult.IntegrityTampered;
        // Only an available update, or a tampered install that is otherwise up to date, can lead
        // to an action; a null install root never does.
        if (installRoot is null || (result.Status != UpdateCheckResult.StatusUpdateAvailable
            && !(hasRepair && result.Status == UpdateCheckResult.StatusUpToDate)))
            return result with { AutoUpdate = UpdateCheckResult.AutoUpdateNone };
        var updater = Path.GetFullPath(Path.Combine(updaterDirectory, UpdaterFileName));
        // Trimming lets the prefix test add exactly one separator. For example, root C:\App\
        // becomes C:\App, so the updater must start with C:\App\ and a sibling such as C:\AppOld\
        // is rejected.
        var root = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!updater.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(updater) || !updaterTrusted(updater))
            return result with { AutoUpdate = UpdateCheckResult.AutoUpdateNone };
        // Retry records are keyed by the target version, falling back to the current version for a
        // repair.
        var version = result.Latest ?? result.Current;
        var state = ReadRetryState(Path.Combine(stateRoot, productCode, "update-attempts.json"));
        // Two recorded failures for this version stop the hand-off and return a give-up message,
        // with the repair wording when tampered; a single failure does not.
        if (state.Version == version && state.Failures >= 2)
            return result with
            {
                AutoUpdate = UpdateCheckResult.AutoUpdateNone,
                AutoUpdateMessage = hasRepair ? TextRepairGiveUp : TextGiveUp,
                UpdaterPath = updater,
            };
        // A future retry time suppresses the attempt but still reports UpdaterPath; once now
        // passes it, the attempt proceeds.
        if (state.Version == version && state.RetryAfter is { } retryAfter && retryAfter > now)
            return result with { AutoUpdate = UpdateCheckResult.AutoUpdateNone, UpdaterPath = updater };
        // Repair wins; a code in ElevatedProducts gets the assisted action until the record's
        // readyVersion equals the target version, and every other case updates automatically.
        var action = hasRepair ? UpdateCheckResult.AutoUpdateRepair
            : ElevatedProducts.Contains(productCode) && state.ReadyVersion != version
                ? UpdateCheckResult.AutoUpdateAssist : UpdateCheckResult.AutoUpdateAuto;
        return result with { AutoUpdate = action, UpdaterPath = updater };
    }

    private static UpdateState ReadRetryState(string path)
    {
        try
        {
            // A missing record reads as zero failures and no retry time, so neither the give-up
            // branch nor the wait branch fires.
            if (!File.Exists(path)) return new("", 0, null, "");
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            // A non-numeric value, or one outside the Int32 range, counts as zero.
            int failures = root.TryGetProperty("failures", out var value) && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt32(out var number) ? number : 0;
            DateTimeOffset? retryAfter = DateTimeOffset.TryParse(StringProperty(root, "retryAfter"), out var time)
                ? time : null;
            return new(StringProperty(root, "version"), failures, retryAfter,
                       StringProperty(root, "readyVersion"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable or malformed record is treated as missing; other exception types
            // propagate.
            return new("", 0, null, "");
        }
    }

    private static readonly HashSet<string> ElevatedProducts = new(StringComparer.Ordinal) { "wuzhe", "claude", "codex" };

    private static string StringProperty(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "" : "";

    /// <summary>
    /// Only an updater signed by the same certificate as the running executable qualifies. Both
    /// files must verify, then their signer thumbprints are compared; the listed exception types
    /// yield false.
    /// </summary>
    private static bool TrustedUpdaterSignature(string updaterPath)
    {
        try
        {
            var currentProcess = Environment.ProcessPath ?? "";
            if (!NativeTrust.VerifySignature(updaterPath) || !NativeTrust.VerifySignature(currentProcess)) return false;
            using var expected = new X509Certificate2(X509Certificate.CreateFromSignedFile(currentProcess));
            using var actual = new X509Certificate2(X509Certificate.CreateFromSignedFile(updaterPath));
            return string.Equals(expected.Thumbprint, actual.Thumbprint, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private sealed record UpdateState(string Version, int Failures, DateTimeOffset? RetryAfter, string ReadyVersion);

    private static class NativeTrust
    {
        private static readonly Guid ActionV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint Size;
            [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        private struct WinTrustData
        {
            public uint Size;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProvFlags;
            public uint UiContext;
        }

        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode)]
        private static extern int Verify(IntPtr hwnd, ref Guid action, ref WinTrustData data);

        public static bool VerifySignature(string path)
        {
            // Size tells the native API which layout it receives; the path is marshaled as a wide
            // string into the block.
            var file = new WinTrustFileInfo { Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
            var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            try
            {
                Marshal.StructureToPtr(file, filePtr, false);
                var data = new WinTrustData
                {
                    Size = (uint)Marshal.SizeOf<WinTrustData>(),
                    UiChoice = 2,               // WTD_UI_NONE
                    RevocationChecks = 0,       // WTD_REVOKE_NONE
                    UnionChoice = 1,            // WTD_CHOICE_FILE
                    FileInfo = filePtr,
                    ProvFlags = 0x40,           // WTD_REVOCATION_CHECK_CHAIN
                };
                var action = ActionV2;
                // Only a zero status counts as verified.
                return Verify(IntPtr.Zero, ref action, ref data) == 0;
            }
            finally
            {
                // DestroyStructure frees the marshaled path string inside the block, so it must
                // run before FreeHGlobal.
                Marshal.DestroyStructure<WinTrustFileInfo>(filePtr);
                Marshal.FreeHGlobal(filePtr);
            }
        }
    }
}
