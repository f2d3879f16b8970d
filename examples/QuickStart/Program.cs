// The library's example: registers the SDK against a running cache service (by default the
// stand-in on http://127.0.0.1:5080/) and runs each job once, printing what came back.
using Dravonix.Sdk.Cache;
using Dravonix.Sdk.Cache.DependencyInjection;
using Dravonix.Sdk.Cache.Models;
using Dravonix.Sdk.Core.Authentication;
using Microsoft.Extensions.DependencyInjection;

// The first argument is the base URL. The default keeps its trailing slash because HttpClient
// resolves relative request paths against BaseAddress, and without the slash the last segment of
// the base path would be replaced.
var url = new Uri(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/");
var services = new ServiceCollection();
// A second argument is taken as a bearer token and passed in through FixedTokenProvider. With one
// argument or none, the overload without a provider is used.
if (args.Length > 1)
{
    services.AddDravonixCacheSdk(o => o.BaseUrl = url, new FixedTokenProvider(args[1]));
}
else
{
    services.AddDravonixCacheSdk(o => o.BaseUrl = url);
}

using ServiceProvider provider = services.BuildServiceProvider();
// Disposing the provider at the end of the top-level statements also disposes the disposable
// singletons it created.
IDravonixCacheSdk sdk = provider.GetRequiredService<IDravonixCacheSdk>();

Console.WriteLine($"ping: {await sdk.PingAsync()}");
// Each key is set with a 60-second TTL, read back, has its remaining TTL shown, and then has its
// expiry reset to 120 seconds.
foreach (string key in new[] { "user:1", "user:2" })
{
    Console.WriteLine($"set {key}: {await sdk.Keys.SetAsync(key, new CacheSetRequest { Value = $"hello {key}", TtlMs = 60_000 })}");
    Console.WriteLine($"get {key}: {await sdk.Keys.GetAsync(key)}");
    Console.WriteLine($"ttl {key}: {await sdk.Keys.TtlAsync(key)}");
    Console.WriteLine($"expire {key}: {await sdk.Keys.ExpireAsync(key, 120_000)}");
}

// "user:3" is never set here, so the batch shows an absent key answered next to a present one.
Console.WriteLine($"batch get: {string.Join(", ", await sdk.Keys.GetBatchAsync(["user:1", "user:3"]))}");
Console.WriteLine($"batch delete: {string.Join(", ", await sdk.Keys.DeleteBatchAsync(["user:1", "user:3"]))}");
// After the batch delete, user:2 is the only key set by this program that is left for the pattern
// to match.
Console.WriteLine($"invalidate user:*: {await sdk.Keys.InvalidateAsync("user:*")}");

// No token is given in the request, so the token in the returned handle is what renew and release
// must present.
CacheLockHandle handle = await sdk.Locks.AcquireAsync("report", new CacheLockRequest { TtlMs = 30_000 });
Console.WriteLine($"lock acquire: {handle}");
Console.WriteLine($"lock renew: {await sdk.Locks.RenewAsync("report", handle.Token, 30_000)}");
Console.WriteLine($"lock release: {await sdk.Locks.ReleaseAsync("report", handle.Token)}");

Console.WriteLine($"increment: {await sdk.Counters.IncrementAsync("visits", new CacheCounterRequest())}");
// This adds 5 on top of the previous increment of the same counter.
Console.WriteLine($"increment by 5: {await sdk.Counters.IncrementAsync("visits", new CacheCounterRequest { Delta = 5 })}");
Console.WriteLine($"counter: {await sdk.Counters.GetAsync("visits")}");

await sdk.Channels.PublishAsync("news", "hello from the example");
Console.WriteLine("publish: done");

/// <summary>
/// Hands the token given on the command line to the SDK.
/// </summary>
internal sealed class FixedTokenProvider(string token) : IDravonixAccessTokenProvider
{
    /// <summary>
    /// It hands back the same token on every call and ignores the cancellation token.
    /// </summary>
    public Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(token);
    }
}
