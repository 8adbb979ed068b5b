/*
 * Describes a product's free and paid feature codes. The constructor copies them into frozen
 * ordinal sets, so later changes to the caller's collections have no effect and lookups are
 * case-sensitive.
 */
using System.Collections.Frozen;

namespace AccountPlatform.Client.Core;

public sealed class ProductDefinition
{
    public ProductDefinition(
        ProductContext context,
        IEnumerable<string> freeFeatures,
        IEnumerable<string> paidFeatures,
        bool isRestricted = false)
    {
        Context = context ?? throw new ArgumentNullException(nameof(context));
        FreeFeatures = CopyFeatureCodes(freeFeatures, nameof(freeFeatures));
        PaidFeatures = CopyFeatureCodes(paidFeatures, nameof(paidFeatures));
        // Rejects any overlap so each code belongs to at most one tier; for example, "export" in
        // both lists throws.
        if (FreeFeatures.Any(PaidFeatures.Contains))
        {
            throw new ArgumentException("A feature cannot be both free and paid.", nameof(paidFeatures));
        }

        IsRestricted = isRestricted;
    }

    public ProductContext Context { get; }

    public IReadOnlySet<string> FreeFeatures { get; }

    public IReadOnlySet<string> PaidFeatures { get; }

    public bool IsRestricted { get; }

    private static FrozenSet<string> CopyFeatureCodes(IEnumerable<string> values, string name)
    {
        ArgumentNullException.ThrowIfNull(values, name);
        // Duplicates collapse here, and ordinal comparison keeps "Export" and "export" as separate
        // codes.
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in values)
        {
            // A single null or blank code stops the whole copy and reports the caller's parameter
            // name.
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("Feature codes cannot be empty.", name);
            }

            set.Add(value);
        }

        return set.ToFrozenSet(StringComparer.Ordinal);
    }
}
