using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Dravonix.Sdk.Core;
using Dravonix.Sdk.Core.Authentication;
using Dravonix.Sdk.Core.Configuration;
using Dravonix.Sdk.Core.Transport;

namespace Dravonix.Sdk.Cache.DependencyInjection;

/// <summary>
/// Microsoft.Extensions.DependencyInjection extensions for the OmniCache SDK.
/// </summary>
public static class DravonixCacheSdkServiceCollectionExtensions
{
    /// <summary>
    /// Registers the core SDK plus the OmniCache SDK as singletons.
    /// </summary>
    public static IServiceCollection AddDravonixCacheSdk(
        this IServiceCollection services,
        Action<DravonixSdkOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        services.AddDravonixSdkCore(configure);
        // TryAdd keeps any IDravonixCacheSdk already registered, so a repeated call or an earlier
        // custom registration wins.
        services.TryAddSingleton<IDravonixCacheSdk, DravonixCacheSdk>();
        return services;
    }

    /// <summary>
    /// Variant that swaps the transport (most commonly for tests).
    /// </summary>
    public static IServiceCollection AddDravonixCacheSdk(
        this IServiceCollection services,
        IDravonixTransport transport)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(transport);

        // Clear earlier transport registrations first, so resolving IDravonixTransport, singly or
        // as a list, yields only the supplied instance.
        services.RemoveAll<IDravonixTransport>();
        // The container did not create this instance, so it will not dispose it; the caller owns
        // its lifetime.
        services.AddSingleton(transport);
        services.TryAddSingleton<IDravonixCacheSdk, DravonixCacheSdk>();
        return services;
    }

    /// <summary>
    /// Variant that wires a custom <see cref="IDravonixAccessTokenProvider"/>.
    /// </summary>
    public static IServiceCollection AddDravonixCacheSdk(
        this IServiceCollection services,
        Action<DravonixSdkOptions> configure,
        IDravonixAccessTokenProvider tokenProvider)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);
        ArgumentNullException.ThrowIfNull(tokenProvider);

        // The token provider goes to the core registration; the cache SDK registration below
        // matches the other overloads.
        services.AddDravonixSdkCore(configure, tokenProvider);
        services.TryAddSingleton<IDravonixCacheSdk, DravonixCacheSdk>();
        return services;
    }
}
