/*
 * Abstracts the current UTC time read by product state and license checks.
 */
namespace AccountPlatform.Client.Core;

public interface IClientClock
{
    DateTimeOffset UtcNow { get; }
}
