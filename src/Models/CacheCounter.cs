namespace Dravonix.Sdk.Cache.Models;

/// <summary>
/// Result of an atomic counter operation or counter read.
/// </summary>
public sealed record CacheCounter(long Value);
