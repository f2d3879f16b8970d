namespace Dravonix.Sdk.Cache.Models;

/// <summary>
/// Parameters for acquiring a distributed lock.
/// </summary>
public sealed class CacheLockRequest
{
    public long TtlMs { get; set; }

    /// <summary>
    /// Optional token; reusing one makes re-acquiring the same lock idempotent.
    /// </summary>
    public string? Token { get; set; }
}
