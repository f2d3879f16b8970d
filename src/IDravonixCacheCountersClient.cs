using Dravonix.Sdk.Cache.Models;

namespace Dravonix.Sdk.Cache;

/// <summary>
/// Counter operations - atomically increment a counter key and read the
/// current value.
/// </summary>
public interface IDravonixCacheCountersClient
{
    /// <summary>
    /// <c>POST /api/v1/counters/{key}/increment</c> - atomically bump the
    /// counter by <see cref="CacheCounterRequest.Delta"/> (default 1).
    /// </summary>
    Task<CacheCounter> IncrementAsync(string key, CacheCounterRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// <c>GET /api/v1/counters/{key}</c> - read the current counter value.
    /// </summary>
    Task<CacheCounter> GetAsync(string key, CancellationToken cancellationToken = default);
}
