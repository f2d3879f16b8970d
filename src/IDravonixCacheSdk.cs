namespace Dravonix.Sdk.Cache;

/// <summary>
/// Entry point for the OmniCache SDK. Mirrors the sub-client surface
/// (<c>keys</c>, <c>locks</c>, <c>counters</c>, <c>channels</c>) plus
/// cross-cutting helpers like <see cref="PingAsync"/>.
/// </summary>
public interface IDravonixCacheSdk
{
    /// <summary>Key/value operations.</summary>
    IDravonixCacheKeysClient Keys { get; }

    /// <summary>Distributed-lock operations.</summary>
    IDravonixCacheLocksClient Locks { get; }

    /// <summary>Counter operations.</summary>
    IDravonixCacheCountersClient Counters { get; }

    /// <summary>Pub/sub channel operations.</summary>
    IDravonixCacheChannelsClient Channels { get; }

    /// <summary>
    /// Lightweight <c>GET /ping</c> health check.
    /// </summary>
    Task<bool> PingAsync(CancellationToken cancellationToken = default);
}
