using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lanlemex.Membership;

/// <summary>Phone display convention: typed input is normalized to a mask; server records are shown masked, and a
/// remembered masked value is echoed only when it agrees with the server record.</summary>
public static partial class PhoneDisplay
{
    [GeneratedRegex(@"^\d{3}\*{4}\d{4}$")] private static partial Regex Masked();

    [GeneratedRegex(@"^\d{4}\*{4}\d{3}$")] private static partial Regex LegacyMasked();

    /// <summary>Masks a typed number as its first three and last four digits; null unless it is 11 digits starting with 1
    /// after an optional leading 86.</summary>
    public static string? MaskFull(string? typed)
    {
        if (string.IsNullOrWhiteSpace(typed)) return null;
        var d = new string(typed.Where(char.IsAsciiDigit).ToArray());
        // "8613812345678" loses its 86 prefix and becomes the 11-digit "13812345678".
        if (d.Length == 13 && d.StartsWith("86", StringComparison.Ordinal)) d = d[2..];
        // "13812345678" masks to "138****5678".
        return d.Length == 11 && d[0] == '1' ? $"{d[..3]}****{d[7..]}" : null;
    }

    /// <summary>Formats a server record. Masked records stand for themselves; the legacy shape with four leading and three
    /// trailing digits is echoed as the remembered masked value only when that value agrees with it.</summary>
    public static string? Format(string? server, string? remembered)
    {
        if (string.IsNullOrWhiteSpace(server)) return null;
        var v = server.Trim();
        // Only the literal "+86" prefix is stripped here; anything else must already match a shape
        // or is returned as trimmed.
        if (v.StartsWith("+86", StringComparison.Ordinal)) v = v[3..];
        if (Masked().IsMatch(v)) return v;
        // Legacy "1381****567" keeps the remembered "138****4567" only when its first three and
        // last three digits agree; otherwise it becomes "138****567".
        if (LegacyMasked().IsMatch(v))
            return remembered is not null && Masked().IsMatch(remembered) && remembered.AsSpan(0, 3).SequenceEqual(v.AsSpan(0, 3)) && remembered.AsSpan(8).SequenceEqual(v.AsSpan(8))
                ? remembered
                : $"{v[..3]}****{v[8..]}";
        return v;
    }
}
