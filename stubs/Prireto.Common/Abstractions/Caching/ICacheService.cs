// Stand-in for the maker's library Prireto.Common.Abstractions (not served by any registry): the cache contract.
namespace Prireto.Common.Abstractions.Caching;

public interface ICacheService
{
    T? Get<T>(string key);
    void Set<T>(string key, T value);
    Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default);
    Task SetAsync<T>(string key, T value, CancellationToken cancellationToken = default);

    /// <summary>The list stored under <paramref name="key"/>; null when there is none.</summary>
    IList<T>? GetList<T>(string key);

    /// <summary>The value stored with <see cref="SetMemoryPackAsync{T}"/> under <paramref name="key"/> (kept in its compact binary form).</summary>
    Task<T?> GetMemoryPackAsync<T>(string key, CancellationToken cancellationToken = default);
    Task SetMemoryPackAsync<T>(string key, T value, CancellationToken cancellationToken = default);
}
