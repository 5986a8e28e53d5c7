/*
 * Keeps every "Stop" property from the mapping service in memory, grouped by entity id with each
 * list ordered by Sequence, and reloads it after ten minutes. Each public call runs
 * EnsureLoadedAsync first and then reads the shared dictionary, so a reader may see stale data or
 * no data at all.
 */
using Prireto.Common.DataAccess.Domain;
using Prireto.Common.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;

namespace Prireto.Evnolia.Services.API.Services;

public sealed class StopPropertyProvider : IStopPropertyProvider
{
    private readonly IMediaObjectMappingServices _mappingServices;
    private readonly TimeSpan _ttl = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Stays null until the first successful load, and each later load replaces the whole
    /// dictionary.
    /// </summary>
    Dictionary<string, List<ObjectProperty>> _cache;
    DateTimeOffset _expiresAt;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public StopPropertyProvider(IMediaObjectMappingServices mappingServices)
    {
        _mappingServices = mappingServices;
    }

    public async Task<IReadOnlyList<ObjectProperty>> GetByStopIdAsync(string stopId)
    {
        await EnsureLoadedAsync();
        // An unknown stop id gets an empty array.
        return _cache is not null && _cache.TryGetValue(stopId, out var list)
            ? list
            : Array.Empty<ObjectProperty>();
    }

    /// <summary>
    /// A non-null stops list wins over loadStopsFunc, and if both are null the result is an empty
    /// list.
    /// </summary>
    public async Task<IList<T>> GetStopsAsync<T>(Func<Task<IList<T>>> loadStopsFunc, IList<T> stops = null)
        where T : class, IStopWithProperties
    {
        await EnsureLoadedAsync();

        IList<T> loadedStops = new List<T>();

        // Step 1: if no stops are provided but a load function is,
        // load the stops through that function
        if (stops is null)
        {
            if (loadStopsFunc is not null)
            {
                loadedStops = await loadStopsFunc();
            }
        }
        else
        {
            loadedStops = stops;
        }

        // Step 2: if the provider's cache is unavailable, return the in-memory models as-is
        if (_cache is null)
        {
            return loadedStops;
        }

        // Step 3: fill each stop's Properties from cache
        foreach (var s in loadedStops)
        {
            // Stops with no cached entry get a new empty list, which replaces any Properties they
            // already had.
            s.Properties = _cache.TryGetValue(s.StopId, out var props)
                ? props
                : new List<ObjectProperty>();
        }

        return loadedStops;
    }

    public async Task RefreshAsync()
    {
        // Forces the next check to see the cache as expired, but the reload is skipped if another
        // caller already holds the refresh lock.
        _expiresAt = DateTimeOffset.MinValue;
        await EnsureLoadedAsync();
    }

    private bool IsExpired => _cache is null || DateTimeOffset.UtcNow >= _expiresAt;

    private async Task EnsureLoadedAsync()
    {
        if (!IsExpired) return;

        // A timeout of zero means callers never wait, so only one of them reloads and the rest go
        // on with the current cache.
        var lockTaken = await _refreshLock.WaitAsync(0);
        if (!lockTaken) return;

        try
        {
            // Checked again because another caller may have finished a reload before this lock was
            // taken.
            if (!IsExpired) return;

            var result = await _mappingServices.GetAllAsync("Stop");

            // A failed or empty result keeps the old cache and expiry, so the next call tries the
            // reload again.
            if (!result.IsSuccess || result.Value.Count == 0) return;

            _cache = result.Value
                .Select(MapProperty)
                .GroupBy(p => p.EntityId)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(p => p.Sequence).ToList());

            _expiresAt = DateTimeOffset.UtcNow.Add(_ttl);
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private static ObjectProperty MapProperty(Prireto.Evnolia.Domain.Public.MediaObjectMappingDto x) => new()
    {
        Id = x.Id,
        EntityId = x.EntityId,
        PropertyName = x.MediaPropertyName,
        PropertyDescription = x.MediaPropertyDescription,
        PropertyType = x.MediaPropertyType,
        IconUrl = x.IconUrl,
        ImageUrl = x.ImageUrl,
        Longitude = x.Longitude,
        Latitude = x.Latitude,
        Sequence = x.Sequence,
        IsVisible = x.IsVisible
    };
}
