/*
 * Keeps one ProductClientState per product id in a concurrent map, so registration and lookup can
 * run from any thread; a product's state is created once and never replaced.
 */
using System.Collections.Concurrent;

namespace AccountPlatform.Client.Core;

/// <summary>
/// Owns independently isolated client states keyed by product.
/// </summary>
public sealed class ClientStateManager
{
    private readonly ConcurrentDictionary<string, ProductClientState> _products =
        new(StringComparer.Ordinal);

    public ProductClientState RegisterProduct(
        ProductDefinition definition,
        IOfflineLicenseVerifier licenseVerifier,
        IClientClock? clock = null)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var state = new ProductClientState(definition, licenseVerifier, clock);
        // TryAdd keeps the first registration; a second one with an ordinally equal id throws, and
        // its newly built state is discarded.
        if (!_products.TryAdd(definition.Context.ProductId, state))
        {
            throw new InvalidOperationException($"Product '{definition.Context.ProductId}' is already registered.");
        }

        return state;
    }

    public bool TryGetProduct(string productId, out ProductClientState? state)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(productId);
        return _products.TryGetValue(productId, out state);
    }
}
