/*
 * Exposes several public key constants and an ordinal string-to-string map built once from
 * StringTable values, which Trusted returns as-is outside MembershipRuntime.IsTestMode and extends
 * with one more StringTable pair in test mode.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using App.Text;

namespace Lanlemex.Membership;

public static class UpdateSigningKeys
{
    public const string MainKeyId = "lanlemex-update-main-2026";
    public const string MainPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEFeQIxgut32EbYKKPaXUE0LwWD179u9i0o9hD4DBG+WmIcKy9uY4NO2cHKKgsSA5Tyufd9vCLoBLBV5FH+DKa5A==";

    public const string BackupKeyId = "lanlemex-update-backup-2026";
    public const string BackupPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEENHp5q/67HyxNiza/eRsPx+E+1xf07ndzh0XaKvF/3EmGbIFCPgjpIUKuBhcGyEshNoA1sLlrjjIM7zNRVpPzQ==";

    public const string TestKeyId = "lanlemex-update-test-20261107";
    public const string TestPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnpPyEHOEianYhc+QockVL+rZljSiyihWZ8yhB/ssalNIrHtEuxKwtKxLN64X9RpG7Qk20oWc5kNSPZxLAdR9EA==";

    /// <summary>
    /// Built once when the type initializes. Ordinal comparison makes lookups case-sensitive, and
    /// because the indexer initializer is used, a repeated key from StringTable overwrites the
    /// earlier value rather than throwing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ProductionKeys = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [StringTable.GetString233()] = StringTable.GetString234(),
        [StringTable.GetString235()] = StringTable.GetString236()
    };

    public static IReadOnlyDictionary<string, string> Production => ProductionKeys;

    /// <summary>
    /// In test mode each read allocates a new copy, so the added entry never reaches Production;
    /// the index assignment also replaces any existing entry with the same key.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Trusted =>
        MembershipRuntime.IsTestMode
            ? new Dictionary<string, string>(Production, StringComparer.Ordinal) { [StringTable.GetString231()] = StringTable.GetString232() }
            : Production;
}
