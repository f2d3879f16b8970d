/*
 * Wraps a remote cache API in four feature clients (keys, locks, counters, channels) and a root
 * object that builds all four over one shared transport and adds a health ping. Each public method
 * first checks its arguments locally, throwing either an INVALID_REQUEST DravonixSdkException or a
 * standard argument exception before anything is sent. It then builds a request from an HTTP
 * method, a path that embeds the escaped key or channel, and an optional body, and passes it to
 * the transport. A few methods turn specific failures into plain return values: a missing key
 * becomes null, a lock conflict becomes false, and a 503 ping becomes false; all other failures
 * reach the caller.
 */
using Dravonix.Sdk.Cache.Models;
using Dravonix.Sdk.Core.Errors;
using Dravonix.Sdk.Core.Transport;

namespace Dravonix.Sdk.Cache;

/// <summary>
/// Shared argument checks for the clients, reporting bad input as SDK exceptions with code
/// INVALID_REQUEST rather than as argument exceptions.
/// </summary>
internal static class CacheGuard
{
    /// <summary>
    /// Rejects null, empty and whitespace-only keys alike, so "   " fails the same way as null, and
    /// returns the trimmed key, e.g. " a " becomes "a".
    /// </summary>
    public static string EnsureKey(
        string? value,
        [System.Runtime.CompilerServices.CallerArgumentExpression("value")] string? paramName = null)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new DravonixSdkException(
                "INVALID_REQUEST",
                "A cache key is required and cannot be blank.");
        }

        return value.Trim();
    }

    /// <summary>
    /// A null list throws ArgumentNullException and an empty list throws the SDK exception naming
    /// paramName; the elements themselves are not inspected, and the same list instance is
    /// returned.
    /// </summary>
    public static IReadOnlyList<T> EnsureNonEmpty<T>(IReadOnlyList<T> value, string paramName)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Count == 0)
        {
            throw new DravonixSdkException(
                "INVALID_REQUEST",
                $"At least one element is required in '{paramName}'.");
        }

        return value;
    }
}

/// <summary>
/// Single-key and batch key operations; every method sends exactly one request through the injected
/// transport.
/// </summary>
public sealed class DravonixCacheKeysClient : IDravonixCacheKeysClient
{
    private readonly IDravonixTransport _transport;

    public DravonixCacheKeysClient(IDravonixTransport transport)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    /// <summary>
    /// The await sits inside the try so that a NOT_FOUND failure becomes a null result, while every
    /// other error code still propagates.
    /// </summary>
    public async Task<CacheValue?> GetAsync(
        string key,
        CancellationToken cancellationToken = default)
    {
        CacheGuard.EnsureKey(key);

        try
        {
            // Uri.EscapeDataString keeps the key in one path segment, so "user/42" is sent as
            // "user%2F42" and does not become an extra path level.
            return await _transport.SendAsync<CacheValue>(
                new DravonixSdkRequest
                {
                    Method = "GET",
                    Path = $"v1/cache/keys/{Uri.EscapeDataString(key)}",
                },
                cancellationToken).ConfigureAwait(false);
        }
        catch (DravonixSdkException ex) when (ex.Code == "NOT_FOUND")
        {
            return null;
        }
    }

    /// <summary>
    /// Sends every key in one POST body and returns the response's Items list unchanged.
    /// </summary>
    public async Task<IReadOnlyList<CacheValue>> GetBatchAsync(
        IReadOnlyList<string> keys,
        CancellationToken cancellationToken = default)
    {
        CacheGuard.EnsureNonEmpty(keys, nameof(keys));
        CacheBatchGetResult result = await _transport.SendAsync<CacheBatchGetResult>(
            new DravonixSdkRequest
            {
                Method = "POST",
                Path = "v1/cache/keys:get-batch",
                Body = new { Keys = keys },
            },
            cancellationToken).ConfigureAwait(false);
        return result.Items;
    }

    /// <summary>
    /// Not async, so guard failures are thrown directly from this call instead of being stored in
    /// the returned task.
    /// </summary>
    public Task<CacheSetResult> SetAsync(
        string key,
        CacheSetRequest request,
        CancellationToken cancellationToken = default)
    {
        CacheGuard.EnsureKey(key);
        ArgumentNullException.ThrowIfNull(request);

        // A non-null request can still carry a null Value, and that case is rejected here before
        // any request is built.
        if (request.Value is null)
        {
            throw new DravonixSdkException(
                "INVALID_REQUEST",
                "A cache value is required.");
        }

        return _transport.SendAsync<CacheSetResult>(
            new DravonixSdkRequest
            {
                Method = "PUT",
                Path = $"v1/cache/keys/{Uri.EscapeDataString(key)}",
                Body = request,
            },
            cancellationToken);
    }

    /// <summary>
    /// Returns the transport's result as is; a missing key is not caught here, unlike in GetAsync.
    /// </summary>
    public Task<CacheDeleteResult> DeleteAsync(
        string key,
        CancellationToken cancellationToken = default)
    {
        CacheGuard.EnsureKey(key);
        return _transport.SendAsync<CacheDeleteResult>(
            new DravonixSdkRequest
            {
                Method = "DELETE",
                Path = $"v1/cache/keys/{Uri.EscapeDataString(key)}",
            },
            cancellationToken);
    }

    /// <summary>
    /// Returns the response's Results list unchanged, one flag per entry the service reports.
    /// </summary>
    public async Task<IReadOnlyList<bool>> DeleteBatchAsync(
        IReadOnlyList<string> keys,
        CancellationToken cancellationToken = default)
    {
        CacheGuard.EnsureNonEmpty(keys, nameof(keys));
        CacheBatchDeleteResult result = await _transport.SendAsync<CacheBatchDeleteResult>(
            new DravonixSdkRequest
            {
                Method = "POST",
                Path = "v1/cache/keys:delete-batch",
                Body = new { Keys = keys },
            },
            cancellationToken).ConfigureAwait(false);
        return result.Results;
    }

    public Task<CacheDeleteResult> ExpireAsync(
        string key,
        long ttlMs,
        CancellationToken cancellationToken = default)
    {
        CacheGuard.EnsureKey(key);
        // Zero passes this check and is sent as TtlMs 0; only negative values such as -1 are
        // rejected.
        if (ttlMs < 0)
        {
            throw new DravonixSdkException(
                "INVALID_REQUEST",
                "TTL must be non-negative.");
        }

        return _transport.SendAsync<CacheDeleteResult>(
            new DravonixSdkRequest
            {
                Method = "POST",
                Path = $"v1/cache/keys/{Uri.EscapeDataString(key)}/expire",
                Body = new { TtlMs = ttlMs },
            },
            cancellationToken);
    }

    /// <summary>
    /// Reads the remaining TTL without any NOT_FOUND handling, so that failure reaches the caller.
    /// </summary>
    public Task<CacheTtl> TtlAsync(
        string key,
        CancellationToken cancellationToken = default)
    {
        CacheGuard.EnsureKey(key);
        return _transport.SendAsync<CacheTtl>(
            new DravonixSdkRequest
            {
                Method = "GET",
                Path = $"v1/cache/keys/{Uri.EscapeDataString(key)}/ttl",
            },
            cancellationToken);
    }

    public Task<CacheInvalidationResult> InvalidateAsync(
        string pattern,
        CancellationToken cancellationToken = default)
    {
        // The pattern gets a standard ArgumentException instead of the SDK exception, and it
        // travels in the body, so it is not escaped.
        ArgumentException.ThrowIfNullOrWhiteSpace(pattern);
        return _transport.SendAsync<CacheInvalidationResult>(
            new DravonixSdkRequest
            {
                Method = "POST",
                Path = "v1/cache/invalidate",
                Body = new { Pattern = pattern },
            },
            cancellationToken);
    }
}

/// <summary>
/// Lease lock operations; release and renew report a CONFLICT failure as false instead of throwing.
/// </summary>
public sealed class DravonixCacheLocksClient : IDravonixCacheLocksClient
{
    private readonly IDravonixTransport _transport;

    public DravonixCacheLocksClient(IDravonixTransport transport)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    public Task<CacheLockHandle> AcquireAsync(
        string key,
        CacheLockRequest request,
        CancellationToken cancellationToken = default)
    {
        CacheGuard.EnsureKey(key);
        ArgumentNullException.ThrowIfNull(request);
        // Unlike ExpireAsync, zero is rejected as well, so only TtlMs of 1 or more reaches the
        // service.
        if (request.TtlMs <= 0)
        {
            throw new DravonixSdkException(
                "INVALID_REQUEST",
                "A positive TTL is required to acquire a lease lock.");
        }

        return _transport.SendAsync<CacheLockHandle>(
            new DravonixSdkRequest
            {
                Method = "POST",
                Path = $"v1/cache/locks/{Uri.EscapeDataString(key)}/acquire",
                Body = request,
            },
            cancellationToken);
    }

    /// <summary>
    /// Returns true when the request completes, false when it fails with code CONFLICT; any other
    /// failure propagates.
    /// </summary>
    public async Task<bool> ReleaseAsync(
        string key,
        string token,
        CancellationToken cancellationToken = default)
    {
        CacheGuard.EnsureKey(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(token);

        try
        {
            await _transport.SendAsync(
                new DravonixSdkRequest
                {
                    Method = "POST",
                    Path = $"v1/cache/locks/{Uri.EscapeDataString(key)}/release",
                    Body = new { Token = token },
                },
                cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (DravonixSdkException ex) when (ex.Code == "CONFLICT")
        {
            return false;
        }
    }

    /// <summary>
    /// Follows the same pattern as ReleaseAsync and also requires a positive TTL, so 0 and -5 are
    /// both rejected before sending.
    /// </summary>
    public async Task<bool> RenewAsync(
        string key,
        string token,
        long ttlMs,
        CancellationToken cancellationToken = default)
    {
        CacheGuard.EnsureKey(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        if (ttlMs <= 0)
        {
            throw new DravonixSdkException(
                "INVALID_REQUEST",
                "A positive TTL is required to renew a lease lock.");
        }

        try
        {
            await _transport.SendAsync(
                new DravonixSdkRequest
                {
                    Method = "POST",
                    Path = $"v1/cache/locks/{Uri.EscapeDataString(key)}/renew",
                    Body = new { Token = token, TtlMs = ttlMs },
                },
                cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (DravonixSdkException ex) when (ex.Code == "CONFLICT")
        {
            return false;
        }
    }
}

/// <summary>
/// Counter operations keyed by escaped path segment under v1/cache/counters.
/// </summary>
public sealed class DravonixCacheCountersClient : IDravonixCacheCountersClient
{
    private readonly IDravonixTransport _transport;

    public DravonixCacheCountersClient(IDravonixTransport transport)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    public Task<CacheCounter> IncrementAsync(
        string key,
        CacheCounterRequest request,
        CancellationToken cancellationToken = default)
    {
        CacheGuard.EnsureKey(key);
        // Only null is rejected; the request's contents are sent as the body without any local
        // check.
        ArgumentNullException.ThrowIfNull(request);
        return _transport.SendAsync<CacheCounter>(
            new DravonixSdkRequest
            {
                Method = "POST",
                Path = $"v1/cache/counters/{Uri.EscapeDataString(key)}/increment",
                Body = request,
            },
            cancellationToken);
    }

    /// <summary>
    /// Unlike the keys client's GetAsync, a missing counter is not turned into null, so any failure
    /// reaches the caller.
    /// </summary>
    public Task<CacheCounter> GetAsync(
        string key,
        CancellationToken cancellationToken = default)
    {
        CacheGuard.EnsureKey(key);
        return _transport.SendAsync<CacheCounter>(
            new DravonixSdkRequest
            {
                Method = "GET",
                Path = $"v1/cache/counters/{Uri.EscapeDataString(key)}",
            },
            cancellationToken);
    }
}

/// <summary>
/// Publishes text messages to a named channel through the shared transport.
/// </summary>
public sealed class DravonixCacheChannelsClient : IDravonixCacheChannelsClient
{
    private readonly IDravonixTransport _transport;

    public DravonixCacheChannelsClient(IDravonixTransport transport)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    public Task PublishAsync(
        string channel,
        string message,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channel);
        // The channel must be non-blank, but the message only has to be non-null, so an empty
        // message is sent.
        ArgumentNullException.ThrowIfNull(message);
        return _transport.SendAsync(
            new DravonixSdkRequest
            {
                Method = "POST",
                Path = $"v1/cache/channels/{Uri.EscapeDataString(channel)}/publish",
                Body = new { Message = message },
            },
            cancellationToken);
    }
}

/// <summary>
/// Entry object that exposes the four feature clients and a ping.
/// </summary>
public sealed class DravonixCacheSdk : IDravonixCacheSdk
{
    private readonly IDravonixTransport _transport;

    public DravonixCacheSdk(IDravonixTransport transport)
    {
        // Checked first so a null transport fails before any sub-client is built; all four
        // sub-clients then share this one transport instance.
        ArgumentNullException.ThrowIfNull(transport);
        Keys = new DravonixCacheKeysClient(transport);
        Locks = new DravonixCacheLocksClient(transport);
        Counters = new DravonixCacheCountersClient(transport);
        Channels = new DravonixCacheChannelsClient(transport);
        _transport = transport;
    }

    public IDravonixCacheKeysClient Keys { get; }

    public IDravonixCacheLocksClient Locks { get; }

    public IDravonixCacheCountersClient Counters { get; }

    public IDravonixCacheChannelsClient Channels { get; }

    /// <summary>
    /// Decides by StatusCode, not Code: only a 503 maps to false, and every other failure,
    /// including cancellation, propagates.
    /// </summary>
    public async Task<bool> PingAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _transport.SendAsync(
                new DravonixSdkRequest
                {
                    Method = "GET",
                    Path = "v1/cache/ping",
                },
                cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (DravonixSdkException ex) when (ex.StatusCode == 503)
        {
            return false;
        }
    }
}
