/*
 * Keeps a per-product tamper marker file under local application data, whose presence alone
 * signals tampering. Apply writes it with a timestamp and at most 50 changed entries when the
 * status is tampered, deletes it when protected, and leaves it alone for other statuses.
 * IsTampered treats any exception as not tampered.
 */
namespace Lanlemex.Membership;

/// <summary>
/// Local tamper marker. Its existence is the signal.
/// </summary>
public static class IntegrityMarker
{
    public static string PathFor(string productCode) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Lanlemex", "Membership", $"{productCode}--tampered");

    public static bool IsTampered(string productCode)
    {
        try { return File.Exists(PathFor(productCode)); }
        catch (Exception) { return false; }
    }

    public static void Apply(string productCode, string status, IReadOnlyList<string> changed)
    {
        try
        {
            var path = PathFor(productCode);
            if (status == Protocol.StatusTampered)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writing replaces any earlier marker contents.
                File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(new
                {
                    tampered = true,
                    tampered_at = DateTimeOffset.UtcNow,
                    changed = changed.Take(50),
                }));
            }
            else if (status == Protocol.StatusProtected && File.Exists(path)) File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
