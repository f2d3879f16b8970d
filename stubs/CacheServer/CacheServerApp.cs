// A stand-in for the cache service, which can't be had on these machines: a small in-memory
// server that speaks the HTTP contract the SDK sends (../shared/contract.md), for the tests and
// the example. It keeps nothing on disk and logs nothing but the publish line.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;

namespace Dravonix.Stubs.CacheServer;

/// <summary>
/// Serves keys, locks, counters, channels and ping from dictionaries under one lock. Started with
/// <c>--urls</c>, and with <c>--Token</c> when every request must carry that bearer token.
/// </summary>
public static class CacheServerApp
{
    public static void Main(string[] args)
    {
        Build(args).Run();
    }

    /// <summary>
    /// Builds the stand-in from command-line arguments, so tests can start it in-process.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        WebApplication app = builder.Build();

        string? token = app.Configuration["Token"];
        if (!string.IsNullOrEmpty(token))
        {
            app.Use(async (context, next) =>
            {
                if (context.Request.Headers.Authorization.ToString() != $"Bearer {token}")
                {
                    await Error(401, "UNAUTHORIZED", "A valid bearer token is required.").ExecuteAsync(context);
                    return;
                }

                await next(context);
            });
        }

        var gate = new object();
        var keys = new Dictionary<string, Entry>();
        var locks = new Dictionary<string, Lease>();
        var counters = new Dictionary<string, Counter>();

        app.MapGet("v1/cache/ping", () => Results.Ok());

        app.MapGet("v1/cache/keys/{key}", (HttpContext context) =>
        {
            lock (gate)
            {
                return Find(keys, Segment(context)) is Entry entry ? Results.Ok(View(entry)) : NotFound();
            }
        });

        app.MapPost("v1/cache/keys:get-batch", (KeysBody body) =>
        {
            lock (gate)
            {
                return Results.Ok(new
                {
                    Items = body.Keys.Select(key => Find(keys, key) is Entry entry ? View(entry) : new ValueView(null, null, 0)).ToList(),
                });
            }
        });

        app.MapPut("v1/cache/keys/{key}", (HttpContext context, SetBody body) =>
        {
            lock (gate)
            {
                string key = Segment(context);
                Entry? old = Find(keys, key);
                bool write = !(body.OnlyIfNotExists && old is not null)
                    && (body.OnlyIfMatches is null || body.OnlyIfMatches == old?.ETag);
                if (write)
                {
                    keys[key] = new Entry { Value = body.Value, ETag = Guid.NewGuid().ToString("N"), ExpiresAt = Expiry(body.TtlMs) };
                }

                return Results.Ok(new
                {
                    Created = write && old is null,
                    Overwrote = write && old is not null,
                    OldValue = body.ReturnOld ? old?.Value : null,
                });
            }
        });

        app.MapDelete("v1/cache/keys/{key}", (HttpContext context) =>
        {
            lock (gate)
            {
                return Results.Ok(new { Affected = Remove(keys, Segment(context)) });
            }
        });

        app.MapPost("v1/cache/keys:delete-batch", (KeysBody body) =>
        {
            lock (gate)
            {
                return Results.Ok(new { Results = body.Keys.Select(key => Remove(keys, key)).ToList() });
            }
        });

        app.MapPost("v1/cache/keys/{key}/expire", (HttpContext context, TtlBody body) =>
        {
            lock (gate)
            {
                Entry? entry = Find(keys, Segment(context));
                if (entry is not null)
                {
                    entry.ExpiresAt = Expiry(body.TtlMs);
                }

                return Results.Ok(new { Affected = entry is not null });
            }
        });

        app.MapGet("v1/cache/keys/{key}/ttl", (HttpContext context) =>
        {
            lock (gate)
            {
                return Find(keys, Segment(context)) is Entry entry
                    ? Results.Ok(new { View(entry).RemainingTtlMs })
                    : NotFound();
            }
        });

        app.MapPost("v1/cache/invalidate", (PatternBody body) =>
        {
            // A glob over whole keys: '*' is any run of characters, '?' one character.
            var glob = new Regex(
                "^" + Regex.Escape(body.Pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                RegexOptions.Singleline);
            lock (gate)
            {
                return Results.Ok(new { Invalidated = keys.Keys.ToList().Count(key => glob.IsMatch(key) && Remove(keys, key)) });
            }
        });

        app.MapPost("v1/cache/locks/{key}/acquire", (HttpContext context, LockBody body) =>
        {
            lock (gate)
            {
                string key = Segment(context);
                if (Find(locks, key) is Lease held && held.Token != body.Token)
                {
                    return Error(409, "CONFLICT", "The lock is held under another token.");
                }

                string leaseToken = body.Token ?? Guid.NewGuid().ToString("N");
                locks[key] = new Lease { Token = leaseToken, ExpiresAt = Environment.TickCount64 + body.TtlMs };
                return Results.Ok(new { Key = key, Token = leaseToken, body.TtlMs });
            }
        });

        app.MapPost("v1/cache/locks/{key}/release", (HttpContext context, LockBody body) =>
        {
            lock (gate)
            {
                string key = Segment(context);
                if (HeldUnder(locks, key, body.Token) is null)
                {
                    return Error(409, "CONFLICT", "The lock is not held under that token.");
                }

                locks.Remove(key);
                return Results.Ok();
            }
        });

        app.MapPost("v1/cache/locks/{key}/renew", (HttpContext context, LockBody body) =>
        {
            lock (gate)
            {
                if (HeldUnder(locks, Segment(context), body.Token) is not Lease held)
                {
                    return Error(409, "CONFLICT", "The lock is not held under that token.");
                }

                held.ExpiresAt = Environment.TickCount64 + body.TtlMs;
                return Results.Ok();
            }
        });

        app.MapPost("v1/cache/counters/{key}/increment", (HttpContext context, CounterBody body) =>
        {
            lock (gate)
            {
                string key = Segment(context);
                Counter counter = Find(counters, key) ?? new Counter { ExpiresAt = Expiry(body.TtlMs) };
                long value = counter.Value + body.Delta;
                if (value > body.Ceiling)
                {
                    return Error(409, "CONFLICT", "The increment would pass the ceiling.");
                }

                counter.Value = value;
                counters[key] = counter;
                return Results.Ok(new { Value = value });
            }
        });

        app.MapGet("v1/cache/counters/{key}", (HttpContext context) =>
        {
            lock (gate)
            {
                return Results.Ok(new { Value = Find(counters, Segment(context))?.Value ?? 0 });
            }
        });

        app.MapPost("v1/cache/channels/{channel}/publish", (HttpContext context, MessageBody body) =>
        {
            Console.WriteLine($"channel {Segment(context)}: {body.Message}");
            return Results.Ok();
        });

        return app;
    }

    /// <summary>
    /// The unescaped fourth path segment (the key or channel), read from the raw request target,
    /// since routing leaves %2F escaped and has already unescaped everything else.
    /// </summary>
    private static string Segment(HttpContext context)
    {
        string path = context.Features.Get<IHttpRequestFeature>()!.RawTarget.Split('?')[0];
        return Uri.UnescapeDataString(path.Split('/')[4]);
    }

    /// <summary>
    /// The live item under the key; an expired one is removed and reported absent.
    /// </summary>
    private static T? Find<T>(Dictionary<string, T> map, string key)
        where T : Expiring
    {
        if (map.TryGetValue(key, out T? item) && item.ExpiresAt <= Environment.TickCount64)
        {
            map.Remove(key);
            return null;
        }

        return item;
    }

    private static bool Remove<T>(Dictionary<string, T> map, string key)
        where T : Expiring
    {
        return Find(map, key) is not null && map.Remove(key);
    }

    /// <summary>
    /// The live lease on the key when it is held under the token, else null.
    /// </summary>
    private static Lease? HeldUnder(Dictionary<string, Lease> locks, string key, string? token)
    {
        return Find(locks, key) is Lease held && held.Token == token ? held : null;
    }

    private static long? Expiry(long ttlMs)
    {
        return ttlMs > 0 ? Environment.TickCount64 + ttlMs : null;
    }

    private static ValueView View(Entry entry)
    {
        return new ValueView(entry.Value, entry.ETag, entry.ExpiresAt - Environment.TickCount64 ?? -1);
    }

    private static IResult NotFound()
    {
        return Error(404, "NOT_FOUND", "The key does not exist.");
    }

    private static IResult Error(int status, string code, string message)
    {
        return Results.Json(new { Code = code, Message = message }, statusCode: status);
    }

    private abstract class Expiring
    {
        public long? ExpiresAt { get; set; }
    }

    private sealed class Entry : Expiring
    {
        public string Value { get; init; } = string.Empty;

        public string ETag { get; init; } = string.Empty;
    }

    private sealed class Lease : Expiring
    {
        public string Token { get; init; } = string.Empty;
    }

    private sealed class Counter : Expiring
    {
        public long Value { get; set; }
    }

    private sealed record ValueView(string? Value, string? ETag, long RemainingTtlMs);

    private sealed record KeysBody(List<string> Keys);

    private sealed record SetBody(string Value, long TtlMs, bool OnlyIfNotExists, string? OnlyIfMatches, bool ReturnOld);

    private sealed record TtlBody(long TtlMs);

    private sealed record PatternBody(string Pattern);

    private sealed record LockBody(long TtlMs, string? Token);

    private sealed record CounterBody(long Delta, long TtlMs, long? Ceiling);

    private sealed record MessageBody(string Message);
}
