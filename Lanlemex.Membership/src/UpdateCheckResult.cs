namespace Lanlemex.Membership;

/// <summary>
/// DownloadUrl has a default, so a result built without one still carries a download location.
/// </summary>
public sealed record UpdateCheckResult(string Status, string Message, string Current, string? Latest = null, string? Date = null, string? Notes = null,
    string? NotesUrl = null, string? DownloadUrl = "https://vendor.example/download/", long? TotalSize = null, string? Integrity = null,
    string? IntegrityMessage = null, string? FileName = null, string? Sha256 = null, string? AutoUpdate = null,
    string? AutoUpdateMessage = null, string? UpdaterPath = null)
{
    /// <summary>The statuses that UpdateChecker.CheckAsync returns for a newer and for the same release.</summary>
    public static string StatusUpdateAvailable => App.Text.StringTable.GetString6();
    public static string StatusUpToDate => App.Text.StringTable.GetString7();

    /// <summary>The integrity code of installed files that differ from the signed manifest.</summary>
    public static string IntegrityTampered => Protocol.StatusTampered;

    /// <summary>AutoUpdatePolicy's decisions: no updater, a silent update, an assisted update, a repair.</summary>
    public const string AutoUpdateNone = "none";
    public const string AutoUpdateAuto = "auto";
    public const string AutoUpdateAssist = "assist";
    public const string AutoUpdateRepair = "repair";
}
