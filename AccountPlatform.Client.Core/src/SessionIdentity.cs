/*
 * Session identity types: a validated user and session pair, a snapshot whose ids may be null,
 * tagged with a generation number, and a token that records the owner, product, generation,
 * request and session details of one request.
 */
namespace AccountPlatform.Client.Core;

public sealed record SessionIdentity
{
    public SessionIdentity(string userId, string sessionId)
    {
        UserId = Require(userId, nameof(userId));
        SessionId = Require(sessionId, nameof(sessionId));
    }

    public string UserId { get; }

    public string SessionId { get; }

    private static string Require(string value, string name) =>
        string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("A value is required.", name) : value;
}

/// <summary>
/// Both ids may be null here, unlike in SessionIdentity, which rejects blank values.
/// </summary>
public sealed record SessionSnapshot(string? UserId, string? SessionId, long Generation);

/// <summary>
/// Record struct equality compares all seven properties, so two tokens are equal only when every
/// value matches.
/// </summary>
public readonly record struct RequestGenerationToken : IEquatable<RequestGenerationToken>
{
    /// <summary>
    /// Because this constructor is internal, only this assembly can create tokens, and it stores
    /// its arguments without validating them.
    /// </summary>
    internal RequestGenerationToken(
        string ownerId,
        string productId,
        long generation,
        long requestId,
        RequestKind kind,
        string? userId,
        string? sessionId)
    {
        OwnerId = ownerId;
        ProductId = productId;
        Generation = generation;
        RequestId = requestId;
        Kind = kind;
        UserId = userId;
        SessionId = sessionId;
    }

    public string OwnerId { get; }

    public string ProductId { get; }

    public long Generation { get; }

    public long RequestId { get; }

    public RequestKind Kind { get; }

    public string? UserId { get; }

    public string? SessionId { get; }
}
