/*
 * Caches asynchronously produced values per string key, storing each one as a lazily started task
 * stamped with a time. GetOrCreateAsync returns an entry younger than ttl or replaces an older
 * one. GetOrCreateWithStaleAsync can also return an older entry within a second window while it
 * starts a background reload. Both methods add entries with TryAdd and retry when another caller
 * wins, so concurrent callers for one key share one factory run. LoadAsync drops an entry whose
 * load failed.
 */
using System.Collections.Concurrent;

namespace Prireto.Evnolia.Services.API.Services;

/// <summary>
/// Pairs a pending load with a timestamp. The GetOrCreate methods stamp the entry before the
/// factory runs, so its age counts from when loading started.
/// </summary>
public sealed class CacheEntry
{
    public CacheEntry(Lazy<Task<object>> loader, DateTimeOffset loadedAt)
    {
        Loader = loader;
        LoadedAt = loadedAt;
    }

    public Lazy<Task<object>> Loader { get; }
    public DateTimeOffset LoadedAt { get; }
}

public sealed class DataCache
{
    private readonly ConcurrentDictionary<string, CacheEntry> _cache = new();
    /// <summary>
    /// Holds one marker per key whose background refresh is running, so a second stale hit on that
    /// key starts no extra refresh.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _refreshLocks = new();

    public async Task<T> GetOrCreateAsync<T>(string key, TimeSpan ttl, Func<Task<T>> factory)
    {
        while (true)
        {
            if (_cache.TryGetValue(key, out var existing))
            {
                // Example: with a ttl of 5 minutes, an entry stamped 3 minutes ago is returned,
                // while one stamped 5 or more minutes ago is removed and a new entry is built.
                if (DateTimeOffset.UtcNow - existing.LoadedAt < ttl)
                {
                    // Safe due to ExecutionAndPublication
                    return (T)await existing.Loader.Value;
                }

                Clear(key);
            }

            var lazy = new Lazy<Task<object>>(
                async () => (object)await factory(),
                LazyThreadSafetyMode.ExecutionAndPublication
            );

            var entry = new CacheEntry(lazy, DateTimeOffset.UtcNow);

            // If another caller added an entry first, TryAdd fails and the loop starts over,
            // finding and sharing that caller's entry.
            if (_cache.TryAdd(key, entry))
            {
                return await LoadAsync<T>(key, entry);
            }
        }
    }

    public async Task<T> GetOrCreateWithStaleAsync<T>(
        string key,
        TimeSpan ttl,
        TimeSpan staleTtl,
        Func<Task<T>> factory)
    {
        if (_cache.TryGetValue(key, out var existing))
        {
            var age = DateTimeOffset.UtcNow - existing.LoadedAt;

            if (age < ttl)
                return (T)await existing.Loader.Value;

            // Between ttl and staleTtl the old value is returned right away while a reload runs.
            // The window is empty unless staleTtl is larger than ttl.
            if (age < staleTtl)
            {
                TriggerBackgroundRefresh(key, factory);
                return (T)await existing.Loader.Value;
            }
        }

        while (true)
        {
                if (_cache.TryGetValue(key, out var current))
                {
                    var age = DateTimeOffset.UtcNow - current.LoadedAt;

                    if (age < ttl)
                        return (T)await current.Loader.Value;

                    Clear(key);
                }

            var lazy = new Lazy<Task<object>>(
                async () => (object)await factory(),
                LazyThreadSafetyMode.ExecutionAndPublication
            );

            var entry = new CacheEntry(lazy, DateTimeOffset.UtcNow);

            if (_cache.TryAdd(key, entry))
            {
                return await LoadAsync<T>(key, entry);
            }
        }
    }

    private async Task<T> LoadAsync<T>(string key, CacheEntry entry)
    {
        try
        {
            // Safe due to ExecutionAndPublication
            var result = await entry.Loader.Value;
            return (T)result;
        }
        catch
        {
            // A failed load is not kept: the next call loads again
            _cache.TryRemove(new KeyValuePair<string, CacheEntry>(key, entry));
            throw;
        }
    }

    private async void TriggerBackgroundRefresh<T>(
        string key,
        Func<Task<T>> factory)
    {
        if (!_refreshLocks.TryAdd(key, 0))
            return;

        try
        {
            var value = await factory();

            // Safe: wrap into completed task
            var lazy = new Lazy<Task<object>>(
                Task.FromResult((object)value)
            );

            var entry = new CacheEntry(lazy, DateTimeOffset.UtcNow);

            // Once the factory finishes, the refreshed value replaces whatever entry is under the
            // key and gets a new timestamp.
            _cache[key] = entry;
        }
        catch
        {
            // Swallow
        }
        finally
        {
            _refreshLocks.TryRemove(key, out _);
        }
    }

    public void Clear(string key)
    {
        _cache.TryRemove(key, out _);
    }
}
