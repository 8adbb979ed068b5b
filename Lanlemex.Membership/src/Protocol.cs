using App.Text;

namespace Lanlemex.Membership;

/// <summary>
/// The integrity codes that UpdateChecker.CompareFiles returns, by name: tampered when a file
/// differs from the signed manifest, protected when none does.
/// </summary>
public static class Protocol
{
    public static string StatusTampered => StringTable.GetString5();

    public static string StatusProtected => StringTable.GetString26();
}
