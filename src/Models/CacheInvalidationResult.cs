namespace Dravonix.Sdk.Cache.Models;

/// <summary>
/// Result of an invalidation call. Includes the number of cache keys purged.
/// </summary>
public sealed record CacheInvalidationResult(long Invalidated);
