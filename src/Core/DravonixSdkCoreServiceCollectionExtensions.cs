/*
 * Registers the core services as singletons with TryAdd, so any options, transport or token
 * provider registered earlier wins over these. The configure callback runs once, immediately, on a
 * fresh options object rather than at resolution.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Dravonix.Sdk.Core.Authentication;
using Dravonix.Sdk.Core.Configuration;
using Dravonix.Sdk.Core.Transport;

namespace Dravonix.Sdk.Core;

/// <summary>
/// Registers the core SDK: options, the optional token provider and the HTTP transport, all as
/// singletons.
/// </summary>
public static class DravonixSdkCoreServiceCollectionExtensions
{
    public static IServiceCollection AddDravonixSdkCore(
        this IServiceCollection services,
        Action<DravonixSdkOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        var options = new DravonixSdkOptions();
        configure(options);
        services.TryAddSingleton(options);
        // If no token provider is registered, the container uses the constructor's default of
        // null, and requests go out without an Authorization header.
        services.TryAddSingleton<IDravonixTransport, DravonixHttpTransport>();
        return services;
    }

    public static IServiceCollection AddDravonixSdkCore(
        this IServiceCollection services,
        Action<DravonixSdkOptions> configure,
        IDravonixAccessTokenProvider tokenProvider)
    {
        ArgumentNullException.ThrowIfNull(tokenProvider);

        services.AddDravonixSdkCore(configure);
        // This is added after the transport registration, but it is still in place by the time the
        // singleton is first resolved.
        services.TryAddSingleton(tokenProvider);
        return services;
    }
}
