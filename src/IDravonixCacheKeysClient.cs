using Dravonix.Sdk.Cache.Models;

namespace Dravonix.Sdk.Cache;

/// <summary>
/// Key/value operations against OmniCache.
/// </summary>
public interface IDravonixCacheKeysClient
{
    /// <summary>
    /// <c>GET /api/v1/keys/{key}</c> - fetch a single value. Returns
    /// <see cref="CacheValue.Absent"/> if the key is missing or expired.
    /// </summary>
    Task<CacheValue> GetAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// <c>POST /api/v1/keys/batch/get</c> - bulk read. Output list aligns
    /// positionally with the input keys.
    /// </summary>
    Task<IReadOnlyList<CacheValue>> GetBatchAsync(IReadOnlyList<string> keys, CancellationToken cancellationToken = default);

    /// <summary>
    /// <c>POST /api/v1/keys/{key}</c> - store a value with optional TTL,
    /// <c>NX</c> guard, or compare-and-set condition.
    /// </summary>
    Task<CacheSetResult> SetAsync(string key, CacheSetRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// <c>DELETE /api/v1/keys/{key}</c> - delete one key.
    /// </summary>
    Task<CacheDeleteResult> DeleteAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// <c>POST /api/v1/keys/batch/delete</c> - bulk delete. Output list
    /// aligns positionally with the input keys (true == existed, false == absent).
    /// </summary>
    Task<IReadOnlyList<bool>> DeleteBatchAsync(IReadOnlyList<string> keys, CancellationToken cancellationToken = default);

    /// <summary>
    /// <c>POST /api/v1/keys/{key}/expire</c> - update the TTL on an existing key.
    /// </summary>
    Task<CacheDeleteResult> ExpireAsync(string key, long ttlMs, CancellationToken cancellationToken = default);

    /// <summary>
    /// <c>GET /api/v1/keys/{key}/ttl</c> - remaining TTL in milliseconds.
    /// </summary>
    Task<CacheTtl> TtlAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// <c>POST /api/v1/cache/invalidate/{pattern}</c> - drop every cache key
    /// matching the glob pattern. Returns the number invalidated.
    /// </summary>
    Task<CacheInvalidationResult> InvalidateAsync(string pattern, CancellationToken cancellationToken = default);
}
