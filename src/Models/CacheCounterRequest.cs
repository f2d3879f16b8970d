namespace Dravonix.Sdk.Cache.Models;

/// <summary>
/// Parameters for an atomic increment operation on a counter key.
/// </summary>
public sealed class CacheCounterRequest
{
    /// <summary>
    /// Defaults to 1, so an unset request bumps the counter by one.
    /// </summary>
    public long Delta { get; set; } = 1;

    public long TtlMs { get; set; }

    public long? Ceiling { get; set; }
}
