using Dravonix.Sdk.Cache.Models;

namespace Dravonix.Sdk.Cache;

/// <summary>
/// Distributed-lock operations.
/// </summary>
public interface IDravonixCacheLocksClient
{
    /// <summary>
    /// <c>POST /api/v1/locks/{key}</c> - acquire a distributed lock with the
    /// supplied TTL (and optional token for idempotent re-acquire).
    /// </summary>
    Task<CacheLockHandle> AcquireAsync(string key, CacheLockRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// <c>POST /api/v1/locks/{key}/release</c> - release a lock the caller
    /// holds with the matching <paramref name="token"/>. Returns whether the
    /// release succeeded.
    /// </summary>
    Task<bool> ReleaseAsync(string key, string token, CancellationToken cancellationToken = default);

    /// <summary>
    /// <c>POST /api/v1/locks/{key}/renew</c> - extend the TTL of a held lock.
    /// Returns whether the renew applied.
    /// </summary>
    Task<bool> RenewAsync(string key, string token, long ttlMs, CancellationToken cancellationToken = default);
}
