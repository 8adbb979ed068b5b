namespace Lanlemex.Membership;

/// <summary>
/// DownloadUrl has a default, so a result built without one still carries a download location.
/// </summary>
public sealed record UpdateCheckResult(string Status, string Message, string Current, string? Latest = null, string? Date = null, string? Notes = null,
    string? NotesUrl = null, string? DownloadUrl = "https://vendor.example/download/", long? TotalSize = null, string? Integrity = null,
    string? IntegrityMessage = null, string? FileName = null, string? Sha256 = null, string? AutoUpdate = null,
    string? AutoUpdateMessage = null, string? UpdaterPath = null);
