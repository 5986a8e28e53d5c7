// Stand-in for the maker's library Prireto.Common.Abstractions (not served by any registry): the cache contract.
namespace Prireto.Common.Abstractions.Caching;

public interface ICacheService
{
    T? Get<T>(string key);
    void Set<T>(string key, T value);
    Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default);
    Task SetAsync<T>(string key, T value, CancellationToken cancellationToken = default);
}
