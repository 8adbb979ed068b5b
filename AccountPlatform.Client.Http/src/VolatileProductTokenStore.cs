/*
 * Keeps at most one token set in process memory, so nothing survives a restart. Load, save and
 * clear share one lock. Each call checks cancellation before touching state and returns an
 * already-completed task.
 */
using AccountPlatform.Client.Core;

namespace AccountPlatform.Client.Http;

public sealed class VolatileProductTokenStore : IProductTokenStore
{
    private readonly object gate = new();
    /// <summary>
    /// Null until the first save and again after a clear; LoadAsync then returns null.
    /// </summary>
    private OidcTokenSet? tokens;

    public Task<OidcTokenSet?> LoadAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate)
        {
            return Task.FromResult(tokens);
        }
    }

    public Task SaveAsync(OidcTokenSet tokens, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate)
        {
            this.tokens = tokens;
        }

        return Task.CompletedTask;
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate)
        {
            tokens = null;
        }

        return Task.CompletedTask;
    }
}
