// Stand-in for the maker's library Prireto.Common.Abstractions (not served by any registry): the cache kept in memory.
using System.Collections.Concurrent;

namespace Prireto.Common.Abstractions.Caching;

public class MemoryCacheService : ICacheService
{
    private readonly ConcurrentDictionary<string, object?> _items = new();

    public T? Get<T>(string key) => _items.TryGetValue(key, out var value) && value is T typed ? typed : default;

    public void Set<T>(string key, T value) => _items[key] = value;

    public Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default) => Task.FromResult(Get<T>(key));

    public Task SetAsync<T>(string key, T value, CancellationToken cancellationToken = default)
    {
        Set(key, value);
        return Task.CompletedTask;
    }

    public IList<T>? GetList<T>(string key) => _items.TryGetValue(key, out var value) switch
    {
        false => null,
        true when value is IList<T> list => list,
        true when value is IEnumerable<T> items => items.ToList(),
        _ => null
    };

    // In memory the value is kept as it is: there is no process boundary to cross, so no binary form is needed.
    public Task<T?> GetMemoryPackAsync<T>(string key, CancellationToken cancellationToken = default) => GetAsync<T>(key, cancellationToken);

    public Task SetMemoryPackAsync<T>(string key, T value, CancellationToken cancellationToken = default) =>
        SetAsync(key, value, cancellationToken);
}
