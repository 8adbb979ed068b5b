/*
 * Registers the Windows client services as singletons with TryAdd, so any registration already
 * present is kept. The token store is built by a factory that reads ProductOidcOptions when first
 * resolved, which throws if those options were never registered.
 */
using AccountPlatform.Client.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace AccountPlatform.Client.Windows;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddAccountPlatformWindowsClient(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddSingleton<WindowsProtectedStore>();
        services.TryAddSingleton<IProductTokenStore>(serviceProvider =>
        {
            var options = serviceProvider.GetRequiredService<ProductOidcOptions>();
            return new WindowsProductTokenStore(
                serviceProvider.GetRequiredService<WindowsProtectedStore>(),
                options.Environment,
                options.Authority.AbsoluteUri.TrimEnd('/'),
                options.ProductId.ToString("D"),
                options.ClientId);
        });
        services.TryAddSingleton<WindowsDeviceIdentity>();
        services.TryAddSingleton<WindowsDeviceLicenseClient>();
        return services;
    }
}
