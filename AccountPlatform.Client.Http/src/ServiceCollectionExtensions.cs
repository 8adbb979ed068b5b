/*
 * Registers validated options, a singleton session built from the container's product state and
 * token store, and the session's Api client. TryAdd calls leave any earlier registrations in
 * place, and the Api singleton is the single instance produced when the session property is first
 * resolved.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace AccountPlatform.Client.Http;

/// <summary>DI registration for the generic product HTTP client.</summary>
public static class ServiceCollectionExtensions
{
    /// <summary>Register product options and a token-aware authenticated product REST client.</summary>
    public static IServiceCollection AddAccountPlatformHttpClient(this IServiceCollection services, ProductOidcOptions options)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        services.TryAddSingleton(options);
        services.TryAddSingleton(provider =>
            new ProductOidcSession(provider.GetRequiredService<Core.ProductClientState>(), provider.GetRequiredService<ProductOidcOptions>(),
                provider.GetRequiredService<IProductTokenStore>()));
        services.TryAddSingleton(provider => provider.GetRequiredService<ProductOidcSession>().Api);
        return services;
    }
}
