/*
 * Provides client time by reading the system's current UTC clock.
 */
namespace AccountPlatform.Client.Core;

public sealed class SystemClientClock : IClientClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
