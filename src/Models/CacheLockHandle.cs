namespace Dravonix.Sdk.Cache.Models;

/// <summary>
/// Represents an acquired distributed lock. Holds the <see cref="Token"/> the
/// caller must present to release or renew.
/// </summary>
public sealed record CacheLockHandle(string Key, string Token, long TtlMs);
