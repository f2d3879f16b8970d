/*
 * Immutable response records that the cache clients read back from the transport, covering single
 * and batch values, set and delete outcomes, and remaining TTL in milliseconds.
 */
namespace Dravonix.Sdk.Cache.Models;

public sealed record CacheValue(
    string? Value,
    string? ETag,
    long RemainingTtlMs);

public sealed record CacheSetResult(
    bool Created,
    bool Overwrote,
    string? OldValue);

public sealed record CacheDeleteResult(bool Affected);

public sealed record CacheBatchGetResult(IReadOnlyList<CacheValue> Items);

public sealed record CacheBatchDeleteResult(IReadOnlyList<bool> Results);

public sealed record CacheTtl(long RemainingTtlMs);
