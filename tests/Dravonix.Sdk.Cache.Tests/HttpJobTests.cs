using Dravonix.Sdk.Cache;
using Dravonix.Sdk.Cache.DependencyInjection;
using Dravonix.Sdk.Cache.Models;
using Dravonix.Sdk.Core.Authentication;
using Dravonix.Sdk.Core.Configuration;
using Dravonix.Sdk.Core.Errors;
using Dravonix.Sdk.Core.Transport;
using Dravonix.Stubs.CacheServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Dravonix.Sdk.Cache.Tests;

/// <summary>
/// Each job through AddDravonixCacheSdk, the real HTTP transport and the cache service stand-in,
/// started in-process on a free loopback port for every test.
/// </summary>
public sealed class HttpJobTests : IAsyncLifetime
{
    private readonly List<WebApplication> _servers = new();
    private readonly List<ServiceProvider> _providers = new();
    private IDravonixCacheSdk _sdk = null!;

    public async Task InitializeAsync()
    {
        Uri url = await StartServerAsync();
        _sdk = Resolve(services => services.AddDravonixCacheSdk(o => o.BaseUrl = url));
    }

    public async Task DisposeAsync()
    {
        foreach (ServiceProvider provider in _providers)
        {
            await provider.DisposeAsync();
        }

        foreach (WebApplication server in _servers)
        {
            await server.StopAsync();
            await server.DisposeAsync();
        }
    }

    [Fact]
    public async Task PingAnswersTrue()
    {
        Assert.True(await _sdk.PingAsync());
    }

    [Fact]
    public async Task SetGetAndDeleteFollowTheirConditions()
    {
        // The slash in "a/b" checks that the key travels as one path segment. The first write
        // creates the key and the second overwrites it, with ReturnOld giving "v1".
        Assert.Equal(new CacheSetResult(true, false, null), await _sdk.Keys.SetAsync("a/b", new CacheSetRequest { Value = "v1" }));
        Assert.Equal(
            new CacheSetResult(false, true, "v1"),
            await _sdk.Keys.SetAsync("a/b", new CacheSetRequest { Value = "v2", ReturnOld = true }));
        // OnlyIfNotExists on a present key writes nothing, so both flags are false and no old
        // value comes back.
        Assert.Equal(
            new CacheSetResult(false, false, null),
            await _sdk.Keys.SetAsync("a/b", new CacheSetRequest { Value = "nx", OnlyIfNotExists = true }));

        CacheValue? current = await _sdk.Keys.GetAsync("a/b");
        Assert.Equal("v2", current?.Value);
        // "a" is not a prefix match for "a/b", and the test expects null rather than an exception
        // for a missing key.
        Assert.Null(await _sdk.Keys.GetAsync("a"));
        // The ETag read at 655 matches once. That write gives the entry a new ETag, so the same
        // stale ETag at 659 no longer matches and v4 is not written.
        Assert.True((await _sdk.Keys.SetAsync("a/b", new CacheSetRequest { Value = "v3", OnlyIfMatches = current!.ETag })).Overwrote);
        Assert.False((await _sdk.Keys.SetAsync("a/b", new CacheSetRequest { Value = "v4", OnlyIfMatches = current.ETag })).Overwrote);
        Assert.Equal("v3", (await _sdk.Keys.GetAsync("a/b"))?.Value);

        Assert.True((await _sdk.Keys.DeleteAsync("a/b")).Affected);
        // A second delete of the same key reports nothing affected instead of failing.
        Assert.False((await _sdk.Keys.DeleteAsync("a/b")).Affected);
    }

    [Fact]
    public async Task BatchesAnswerInTheOrderOfTheKeys()
    {
        await _sdk.Keys.SetAsync("k1", new CacheSetRequest { Value = "v1" });
        await _sdk.Keys.SetAsync("k3", new CacheSetRequest { Value = "v3" });

        // Answers come in request order, and the absent "k2" in the middle gets an item whose
        // Value and ETag are both null.
        IReadOnlyList<CacheValue> items = await _sdk.Keys.GetBatchAsync(["k3", "k2", "k1"]);
        Assert.Equal(new[] { "v3", null, "v1" }, items.Select(item => item.Value));
        Assert.Null(items[1].ETag);
        Assert.Equal(new[] { true, false, true }, await _sdk.Keys.DeleteBatchAsync(["k1", "k2", "k3"]));
    }

    [Fact]
    public async Task ExpireAndTtlFollowTheClock()
    {
        await _sdk.Keys.SetAsync("k", new CacheSetRequest { Value = "v", TtlMs = 60_000 });
        long remaining = (await _sdk.Keys.TtlAsync("k")).RemainingTtlMs;
        // The remaining TTL must be positive and at most the 60,000 ms that was set.
        Assert.InRange(remaining, 1, 60_000);
        Assert.False((await _sdk.Keys.ExpireAsync("absent", 1_000)).Affected);

        // A 1 ms TTL has passed after the 50 ms delay, so the key reads as absent.
        Assert.True((await _sdk.Keys.ExpireAsync("k", 1)).Affected);
        await Task.Delay(50);
        Assert.Null(await _sdk.Keys.GetAsync("k"));
    }

    [Fact]
    public async Task InvalidateRemovesExactlyTheMatchingKeys()
    {
        foreach (string key in new[] { "user:1", "user:22", "users", "admin:user:1" })
        {
            await _sdk.Keys.SetAsync(key, new CacheSetRequest { Value = key });
        }

        // The pattern is anchored at both ends: it matches "user:1" and "user:22", but not
        // "users", which has no colon, or "admin:user:1", which does not start with "user:".
        Assert.Equal(2, (await _sdk.Keys.InvalidateAsync("user:*")).Invalidated);
        Assert.Equal(new[] { null, null, "users", "admin:user:1" }, (await _sdk.Keys.GetBatchAsync(["user:1", "user:22", "users", "admin:user:1"])).Select(item => item.Value));
    }

    [Fact]
    public async Task LocksAreHeldUnderTheirToken()
    {
        CacheLockHandle handle = await _sdk.Locks.AcquireAsync("job", new CacheLockRequest { TtlMs = 60_000 });
        Assert.False(string.IsNullOrEmpty(handle.Token));

        // Acquiring a held lock under a different token is refused with CONFLICT.
        var conflict = await Assert.ThrowsAsync<DravonixSdkException>(
            () => _sdk.Locks.AcquireAsync("job", new CacheLockRequest { TtlMs = 60_000, Token = "other" }));
        Assert.Equal("CONFLICT", conflict.Code);
        Assert.True(await _sdk.Locks.RenewAsync("job", handle.Token, 60_000));
        // Releasing with the wrong token answers false instead of throwing, and the lock stays
        // held, so the release at 714 succeeds.
        Assert.False(await _sdk.Locks.ReleaseAsync("job", "other"));
        Assert.True(await _sdk.Locks.ReleaseAsync("job", handle.Token));

        // Once the lock is released, a caller-chosen token becomes the lease token.
        Assert.Equal("other", (await _sdk.Locks.AcquireAsync("job", new CacheLockRequest { TtlMs = 60_000, Token = "other" })).Token);
    }

    [Fact]
    public async Task CountersIncrementUpToTheirCeiling()
    {
        Assert.Equal(1, (await _sdk.Counters.IncrementAsync("hits", new CacheCounterRequest())).Value);
        // The default request brought the counter to 1, and a delta of 4 takes it to 5.
        Assert.Equal(5, (await _sdk.Counters.IncrementAsync("hits", new CacheCounterRequest { Delta = 4 })).Value);

        var conflict = await Assert.ThrowsAsync<DravonixSdkException>(
            () => _sdk.Counters.IncrementAsync("hits", new CacheCounterRequest { Ceiling = 5 }));
        Assert.Equal("CONFLICT", conflict.Code);
        Assert.Equal(5, (await _sdk.Counters.GetAsync("hits")).Value);
    }

    [Fact]
    public async Task PublishCompletes()
    {
        // This passes when the publish completes without throwing.
        await _sdk.Channels.PublishAsync("news", "hello");
    }

    [Fact]
    public async Task TokenProviderOverloadAuthenticates()
    {
        // Passing "--Token secret" makes this second server demand that bearer token on every
        // request.
        Uri url = await StartServerAsync("--Token", "secret");

        IDravonixCacheSdk anonymous = Resolve(services => services.AddDravonixCacheSdk(o => o.BaseUrl = url));
        var refused = await Assert.ThrowsAsync<DravonixSdkException>(() => anonymous.PingAsync());
        // StatusCode comes from the HTTP 401, which shows the error was answered by the server and
        // not raised by the SDK.
        Assert.Equal(("UNAUTHORIZED", 401), (refused.Code, refused.StatusCode));

        IDravonixCacheSdk authenticated = Resolve(
            services => services.AddDravonixCacheSdk(o => o.BaseUrl = url, new FixedTokenProvider("secret")));
        Assert.True(await authenticated.PingAsync());
    }

    [Fact]
    public async Task TransportReportsAnErrorWithoutJsonByItsStatus()
    {
        // The transport is used directly here, without the SDK or the container.
        using var transport = new DravonixHttpTransport(new DravonixSdkOptions { BaseUrl = await StartServerAsync() });

        var ex = await Assert.ThrowsAsync<DravonixSdkException>(
            () => transport.SendAsync(new DravonixSdkRequest { Method = "GET", Path = "v1/unknown" }));
        Assert.Equal(404, ex.StatusCode);
    }

    private async Task<Uri> StartServerAsync(params string[] args)
    {
        // Port 0 lets the OS pick a free port. The server is listed before StartAsync so that
        // DisposeAsync also covers one that fails to start.
        WebApplication server = CacheServerApp.Build(["--urls", "http://127.0.0.1:0", .. args]);
        _servers.Add(server);
        await server.StartAsync();
        // The bound address is known only after start. A slash is appended so relative request
        // paths keep the whole base.
        return new Uri(server.Urls.Single() + "/");
    }

    private IDravonixCacheSdk Resolve(Action<IServiceCollection> register)
    {
        var services = new ServiceCollection();
        register(services);
        // The provider is kept so that DisposeAsync releases it and the transport it created.
        ServiceProvider provider = services.BuildServiceProvider();
        _providers.Add(provider);
        return provider.GetRequiredService<IDravonixCacheSdk>();
    }

    private sealed class FixedTokenProvider(string token) : IDravonixAccessTokenProvider
    {
        public Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
        {
            // It hands back the same token on every call and ignores cancellation.
            return Task.FromResult(token);
        }
    }
}
