/*
 * Immutable product identity whose three values are checked once in the constructor, so a built
 * instance never holds a null, empty or whitespace-only value.
 */
namespace AccountPlatform.Client.Core;

public sealed record ProductContext
{
    public ProductContext(string productId, string clientId, string environment)
    {
        ProductId = Require(productId, nameof(productId));
        ClientId = Require(clientId, nameof(clientId));
        Environment = Require(environment, nameof(environment));
    }

    public string ProductId { get; }

    public string ClientId { get; }

    public string Environment { get; }

    /// <summary>
    /// Returns the value unchanged, and throws ArgumentException naming the offending parameter for
    /// null, empty or whitespace input.
    /// </summary>
    private static string Require(string value, string name) =>
        string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("A value is required.", name) : value;
}
