using App.Text;

namespace Lanlemex.Membership;

/// <summary>
/// Describes a Lanlemex application's identity against the shared Account Platform.
/// One profile per shipped product.
/// Register it once at application startup via <see cref="Configure"/>.
/// </summary>
/// <param name="Id">The product GUID assigned by Account Platform.</param>
/// <param name="Code">The stable program code; the OAuth client id is derived from it.</param>
/// <param name="Name">The customer-facing program name.</param>
/// <param name="Brand">The brand shown for the product.</param>
/// <param name="Features">Feature codes of the product.</param>
/// <param name="Highlights">The marketing bullets of the product.</param>
public sealed record MembershipProfile(
    Guid Id,
    string Code,
    string Name,
    string Brand,
    string[] Features,
    string[] Highlights)
{
    /// <summary>The catalog of every product the platform can manage.</summary>
    public static readonly MembershipProfile[] Products =
    [
        new(Guid.Parse(StringTable.GetString47()), StringTable.GetString48(), StringTable.GetString49(), StringTable.GetString3(), [StringTable.GetString50()],
            [StringTable.GetString49(), StringTable.GetString51(), StringTable.GetString52()]),
        new(Guid.Parse(StringTable.GetString53()), StringTable.GetString54(), StringTable.GetString55(), StringTable.GetString3(), [StringTable.GetString56()],
            [StringTable.GetString57(), StringTable.GetString58(), StringTable.GetString59()]),
        new(Guid.Parse(StringTable.GetString60()), StringTable.GetString21(), StringTable.GetString61(), StringTable.GetString3(), [StringTable.GetString62()],
            [StringTable.GetString61(), StringTable.GetString51(), StringTable.GetString63()]),
        new(Guid.Parse(StringTable.GetString64()), StringTable.GetString23(), StringTable.GetString65(), StringTable.GetString3(), [StringTable.GetString66()],
            [StringTable.GetString67(), StringTable.GetString68(), StringTable.GetString69()]),
        new(Guid.Parse(StringTable.GetString70()), StringTable.GetString71(), StringTable.GetString72(), StringTable.GetString3(), [StringTable.GetString73()],
            [StringTable.GetString74(), StringTable.GetString51(), StringTable.GetString52()]),
        new(Guid.Parse(StringTable.GetString75()), StringTable.GetString76(), StringTable.GetString77(), StringTable.GetString3(), [StringTable.GetString78()],
            [StringTable.GetString79(), StringTable.GetString80(), StringTable.GetString81()]),
        new(Guid.Parse(StringTable.GetString82()), StringTable.GetString22(), StringTable.GetString83(), StringTable.GetString3(), [StringTable.GetString84()],
            [StringTable.GetString85(), StringTable.GetString86(), StringTable.GetString87()])
    ];

    /// <summary>
    /// Written only through Configure's CompareExchange and never reset, so once set it holds one
    /// profile for the life of the process.
    /// </summary>
    private static MembershipProfile? current;

    /// <summary>Gets the active profile, or throws when Configure was not called.</summary>
    public static MembershipProfile Current =>
        current ?? throw new InvalidOperationException(StringTable.GetString35());

    /// <summary>Gets the OAuth client id: the product code with a fixed suffix.</summary>
    public string ClientId => Code + StringTable.GetString36();

    /// <summary>
    /// Activates the profile for a product code. Throws for an unknown code.
    /// Configure exactly once per process; a second profile with another code fails.
    /// </summary>
    public static MembershipProfile Configure(string code)
    {
        // Single throws when no product has this code, and also when two catalog entries share it,
        // so codes must stay unique in Products.
        var profile = Products.Single(product => product.Code == code);
        // CompareExchange sets current only while it is still null, so concurrent callers race
        // safely and the first profile stays active; active is the previous value, or null when
        // this call won.
        var active = Interlocked.CompareExchange(ref current, profile, null);
        // A repeated call with the same code passes and returns the matching catalog entry, which
        // is the one already active because Single finds one entry per code; only a different code
        // after activation throws.
        if (active is not null && active.Code != code)
        {
            throw new InvalidOperationException(StringTable.GetString37());
        }

        // This is the profile for the requested code, not necessarily read back from current; both
        // agree whenever no exception was thrown.
        return profile;
    }
}
