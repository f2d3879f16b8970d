/*
 * Checks the SDK with RecordingTransport swapped in through the AddDravonixCacheSdk overload that
 * takes a transport, so no HTTP is sent and each test reads what was recorded. The guard tests
 * expect a refusal before anything reaches the transport.
 */
using Dravonix.Sdk.Cache;
using Dravonix.Sdk.Cache.DependencyInjection;
using Dravonix.Sdk.Cache.Models;
using Dravonix.Sdk.Core.Errors;
using Dravonix.Sdk.Core.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace Dravonix.Sdk.Cache.Tests;

/// <summary>
/// The SDK as registered with a swapped transport: what it sends, and what it refuses to send.
/// </summary>
public sealed class SdkTests
{
    private readonly RecordingTransport _transport = new();

    /// <summary>
    /// Each read builds a new container, but every container shares this test instance's one
    /// recording transport, so all requests land in the same list.
    /// </summary>
    private IDravonixCacheSdk Sdk => new ServiceCollection()
        .AddDravonixCacheSdk(_transport)
        .BuildServiceProvider()
        .GetRequiredService<IDravonixCacheSdk>();

    [Fact]
    public async Task SwappedTransportReceivesTheRequest()
    {
        var request = new CacheSetRequest { Value = "v", TtlMs = 100 };

        await Sdk.Keys.SetAsync("a/b", request);

        DravonixSdkRequest sent = Assert.Single(_transport.Requests);
        Assert.Equal("PUT", sent.Method);
        // The slash in the key is escaped as %2F, so the key stays one path segment.
        Assert.Equal("v1/cache/keys/a%2Fb", sent.Path);
        // The request object is passed on as the body itself, not a copy.
        Assert.Same(request, sent.Body);
    }

    public static TheoryData<string, Func<IDravonixCacheSdk, Task>> InvalidRequests => new()
    {
        { "blank key, async", sdk => sdk.Keys.GetAsync(" ") },
        { "blank key, sync", sdk => sdk.Counters.IncrementAsync("", new CacheCounterRequest()) },
        { "empty key list", sdk => sdk.Keys.DeleteBatchAsync(Array.Empty<string>()) },
        { "negative expire", sdk => sdk.Keys.ExpireAsync("k", -1) },
        { "acquire TTL 0", sdk => sdk.Locks.AcquireAsync("k", new CacheLockRequest { TtlMs = 0 }) },
        { "renew TTL 0", sdk => sdk.Locks.RenewAsync("k", "t", 0) },
        { "null set value", sdk => sdk.Keys.SetAsync("k", new CacheSetRequest()) },
    };

    [Theory]
    [MemberData(nameof(InvalidRequests))]
    public async Task GuardsRefuseWithInvalidRequest(string name, Func<IDravonixCacheSdk, Task> call)
    {
        var ex = await Assert.ThrowsAsync<DravonixSdkException>(() => call(Sdk));

        // The case name is the assertion message, so a failure shows which case broke.
        Assert.True(ex.Code == "INVALID_REQUEST", name);
        // A null StatusCode shows the SDK raised the error itself.
        Assert.Null(ex.StatusCode);
        Assert.Empty(_transport.Requests);
    }

    public static TheoryData<Type, Func<IDravonixCacheSdk, Task>> ArgumentErrors => new()
    {
        { typeof(ArgumentNullException), sdk => sdk.Keys.GetBatchAsync(null!) },
        { typeof(ArgumentException), sdk => sdk.Channels.PublishAsync(" ", "m") },
        { typeof(ArgumentException), sdk => sdk.Keys.InvalidateAsync("") },
        { typeof(ArgumentException), sdk => sdk.Locks.ReleaseAsync("k", " ") },
    };

    [Theory]
    [MemberData(nameof(ArgumentErrors))]
    public async Task GuardsRefuseWithArgumentErrors(Type expected, Func<IDravonixCacheSdk, Task> call)
    {
        // ThrowsAnyAsync also accepts derived types, so IsType then requires the exact type;
        // ArgumentNullException derives from ArgumentException, and this is what tells the two
        // apart.
        Exception ex = await Assert.ThrowsAnyAsync<ArgumentException>(() => call(Sdk));

        Assert.IsType(expected, ex);
        Assert.Empty(_transport.Requests);
    }

    [Fact]
    public async Task PingIsFalseOnlyOn503()
    {
        _transport.Failure = new DravonixSdkException("UNAVAILABLE", "down") { StatusCode = 503 };
        // A 503 from the transport turns into false, while the 500 at 867 is rethrown.
        Assert.False(await Sdk.PingAsync());

        _transport.Failure = new DravonixSdkException("HTTP_ERROR", "broken") { StatusCode = 500 };
        await Assert.ThrowsAsync<DravonixSdkException>(() => Sdk.PingAsync());
        Assert.Equal("v1/cache/ping", _transport.Requests[0].Path);
    }

    private sealed class RecordingTransport : IDravonixTransport
    {
        public List<DravonixSdkRequest> Requests { get; } = new();

        public Exception? Failure { get; set; }

        public Task<T> SendAsync<T>(DravonixSdkRequest request, CancellationToken cancellationToken = default)
        {
            Requests.Add(request);
            // With no failure set, every call answers default(T), which is null for reference
            // types.
            return Failure is null ? Task.FromResult(default(T)!) : Task.FromException<T>(Failure);
        }

        public Task SendAsync(DravonixSdkRequest request, CancellationToken cancellationToken = default)
        {
            // The untyped overload goes through the typed one, so both record the request and fail
            // alike.
            return SendAsync<object>(request, cancellationToken);
        }
    }
}
