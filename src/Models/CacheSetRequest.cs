namespace Dravonix.Sdk.Cache.Models;

/// <summary>
/// Parameters for a set/compare-and-set call.
/// </summary>
public sealed class CacheSetRequest
{
    public string Value { get; set; }

    public long TtlMs { get; set; }

    public bool OnlyIfNotExists { get; set; }

    /// <summary>
    /// Nullable, unlike Value, because the compare-and-set condition is optional.
    /// </summary>
    public string? OnlyIfMatches { get; set; }

    public bool ReturnOld { get; set; }
}
