/*
 * Tests the two caches resolved from the host. ResponseCache keeps one entry per key holding the
 * value's JSON bytes and a gzip copy of them, and reuses that entry within its TTL. DataCache
 * holds typed values with a TTL. It can also hand back a stale value while a refresh runs, and it
 * does not keep a load that threw.
 */
using System.IO.Compression;
using System.Text;
using Prireto.Evnolia.Services.API.Services;

namespace Prireto.Evnolia.Tests;

[Collection(HostCollection.Name)]
public class CacheTests(HostFixture host)
{
    [Fact]
    public async Task Response_cache_serves_json_and_gzip_and_loads_once_within_its_ttl()
    {
        var cache = host.Get<ResponseCache>();
        var calls = 0;
        // Counts invocations so the test can prove the second call within the TTL reused the
        // stored entry.
        Task<object> Factory()
        {
            calls++;
            return Task.FromResult<object>(new { Name = "bus", Count = calls });
        }

        var first = await cache.GetOrCreateAsync("response-test", TimeSpan.FromMinutes(1), Factory);
        var second = await cache.GetOrCreateAsync("response-test", TimeSpan.FromMinutes(1), Factory);

        Assert.Equal(1, calls);
        Assert.Same(first, second);
        // Serialized with the declared property names and no whitespace.
        Assert.Equal("{\"Name\":\"bus\",\"Count\":1}", Encoding.UTF8.GetString(first.Json));
        using var gzip = new GZipStream(new MemoryStream(first.Gzip), CompressionMode.Decompress);
        using var reader = new StreamReader(gzip);
        Assert.Equal(Encoding.UTF8.GetString(first.Json), await reader.ReadToEndAsync());
    }

    [Fact]
    public async Task Data_cache_reloads_after_ttl_and_serves_stale_value_while_refreshing()
    {
        var cache = host.Get<DataCache>();
        var version = 0;

        // A zero TTL expires the entry at once, so every call reloads: the first returns 1 and the
        // second 2.
        Assert.Equal(1, await cache.GetOrCreateAsync("expiring", TimeSpan.Zero, () => Task.FromResult(++version)));
        Assert.Equal(2, await cache.GetOrCreateAsync("expiring", TimeSpan.Zero, () => Task.FromResult(++version)));

        var stale = await cache.GetOrCreateWithStaleAsync("stale", TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), () => Task.FromResult("v1"));
        Assert.Equal("v1", stale);
        var refreshed = new TaskCompletionSource<string>();
        // The TTL is zero but the stale window is two minutes. The stored v1 is already expired
        // yet still within the window, so it is returned at once while this factory runs as the
        // refresh.
        var served = await cache.GetOrCreateWithStaleAsync("stale", TimeSpan.Zero, TimeSpan.FromMinutes(2), () =>
        {
            refreshed.SetResult("v2");
            return refreshed.Task;
        });
        Assert.Equal("v1", served);
        await refreshed.Task;
        // Short wait for the refresh to store v2. The read that follows uses a one-minute TTL, so
        // it returns v2 without calling the v3 factory.
        await Task.Delay(50);
        Assert.Equal("v2", await cache.GetOrCreateAsync("stale", TimeSpan.FromMinutes(1), () => Task.FromResult("v3")));
    }

    [Fact]
    public async Task Data_cache_loads_again_after_a_failed_load()
    {
        var cache = host.Get<DataCache>();
        var (key, ttl) = ($"failing-{Guid.NewGuid():N}", TimeSpan.FromMinutes(1));
        // Throws on every call. The loads that succeed after each throw show that the failure was
        // not cached, for both the plain and the stale-serving method.
        Func<Task<int>> fail = () => throw new TimeoutException();

        await Assert.ThrowsAsync<TimeoutException>(() => cache.GetOrCreateAsync(key, ttl, fail));
        Assert.Equal(1, await cache.GetOrCreateAsync(key, ttl, () => Task.FromResult(1)));

        await Assert.ThrowsAsync<TimeoutException>(() => cache.GetOrCreateWithStaleAsync($"{key}-stale", ttl, ttl * 2, fail));
        Assert.Equal(2, await cache.GetOrCreateWithStaleAsync($"{key}-stale", ttl, ttl * 2, () => Task.FromResult(2)));
    }
}
