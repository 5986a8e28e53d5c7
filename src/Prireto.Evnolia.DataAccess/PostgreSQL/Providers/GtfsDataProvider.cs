/*
 * Wraps GtfsDataReadServices with a cache of entries keyed by strings such as "route:{id}" or
 * "stops". GetAsync reuses an entry only while its Feed is the store's current StopsById and its
 * Rules is the very rules list passed now; otherwise it reads again and overwrites the entry.
 * Entries leave only through EvictExpiredCache, with one time-to-live per lifetime. The
 * synchronous methods block on their async forms, and the paged stop read skips the cache.
 */
using System.Collections.Concurrent;
using Prireto.Common.Core;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Domain.API;
using Prireto.Integration.GTFS.Entities.Enumerations;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Providers;

/// <summary>
/// The GTFS reads of the services (<see cref="IGtfsDataReadServices"/> over the gtfs schema) kept in memory: a read is
/// served again while the static store holds the feed it was read from (each import loads the store again) and the
/// lexicon rules are the ones it was read with, until <see cref="EvictExpiredCache"/> removes it. Reads of one route or
/// stop live short, reads of a route's or trip's stops, destinations and shapes medium, reads of the whole feed long;
/// pages of stops are not kept. The values are shared between callers.
/// </summary>
public class GtfsDataProvider : IGtfsDataProvider, IGtfsDataReadServices
{
    /// <summary>
    /// Selects which of the three time-to-lives given to EvictExpiredCache applies to an entry.
    /// </summary>
    private enum Lifetime { Short, Medium, Long }

    /// <summary>
    /// Feed and Rules are compared by reference, so an equal but newly built rules list misses the
    /// cache. ReadAtUtc serves only eviction.
    /// </summary>
    private sealed record Entry(object? Value, object Feed, object? Rules, Lifetime Lifetime, DateTime ReadAtUtc);

    private readonly ConcurrentDictionary<string, Entry> _entries = new();
    private readonly GtfsDataReadServices _readServices;
    private readonly IGtfsStaticStore _staticStore;

    public GtfsDataProvider(IGTFSDataReadContextFactory contextFactory, IGtfsStaticStore staticStore)
    {
        _readServices = new GtfsDataReadServices(contextFactory);
        _staticStore = staticStore;
    }

    public int EvictExpiredCache(TimeSpan shortTimeToLive, TimeSpan mediumTimeToLive, TimeSpan longTimeToLive)
    {
        var now = DateTime.UtcNow;
        var evicted = 0;
        // Removing while enumerating a ConcurrentDictionary is allowed. TryRemove(item) removes
        // only when the key still holds an entry equal to the one enumerated, so an entry replaced
        // meanwhile by a newer read stays.
        foreach (var item in _entries)
        {
            var timeToLive = item.Value.Lifetime switch
            {
                Lifetime.Short => shortTimeToLive,
                Lifetime.Medium => mediumTimeToLive,
                _ => longTimeToLive
            };
            // Example: with a short time-to-live of 5 minutes, a route read 5 minutes ago or
            // earlier is removed; the >= check also removes an entry exactly at its limit.
            if (now - item.Value.ReadAtUtc >= timeToLive && _entries.TryRemove(item))
            {
                evicted++;
            }
        }

        return evicted;
    }

    public Route? LoadRouteById(string routeId) => LoadRouteByIdAsync(routeId).GetAwaiter().GetResult();

    public Task<Route?> LoadRouteByIdAsync(string routeId) =>
        GetAsync(Lifetime.Short, null, $"route:{routeId}", () => _readServices.LoadRouteByIdAsync(routeId));

    public IList<Route> LoadRoutes() => LoadRoutesAsync().GetAwaiter().GetResult();

    /// <summary>
    /// A null agency id formats as nothing, so null and "" share the key "routes:".
    /// </summary>
    public Task<IList<Route>> LoadRoutesAsync(string? agencyId = null) =>
        GetAsync(Lifetime.Long, null, $"routes:{agencyId}", () => _readServices.LoadRoutesAsync(agencyId));

    public Stop? LoadStopById(IReadOnlyList<LexiconRule> rules, string stopId) => LoadStopByIdAsync(rules, stopId).GetAwaiter().GetResult();

    public Task<Stop?> LoadStopByIdAsync(IReadOnlyList<LexiconRule> rules, string stopId) =>
        GetAsync(Lifetime.Short, rules, $"stop:{stopId}", () => _readServices.LoadStopByIdAsync(rules, stopId));

    public Task<IList<Stop>> LoadStopsAsync(IReadOnlyList<LexiconRule> rules) =>
        GetAsync(Lifetime.Long, rules, "stops", () => _readServices.LoadStopsAsync(rules));

    /// <summary>
    /// Pages are read from the database on each call and never stored.
    /// </summary>
    public Task<PagedResult<Stop>> LoadStopsAsync(IReadOnlyList<LexiconRule> rules, DynamicFilterParams filterParams) =>
        _readServices.LoadStopsAsync(rules, filterParams);

    public Task<List<Stop>> LoadStopByTypeAsync(IReadOnlyList<LexiconRule> rules, StopType type) =>
        GetAsync(Lifetime.Long, rules, $"stops-of-type:{type}", () => _readServices.LoadStopByTypeAsync(rules, type));

    public IList<RouteDestination> LoadRouteDestinations(IReadOnlyList<LexiconRule> rules, string routeId) =>
        LoadRouteDestinationsAsync(rules, routeId).GetAwaiter().GetResult();

    public Task<IList<RouteDestination>> LoadRouteDestinationsAsync(IReadOnlyList<LexiconRule> rules, string routeId) =>
        GetAsync(Lifetime.Medium, rules, $"route-destinations:{routeId}", () => _readServices.LoadRouteDestinationsAsync(rules, routeId));

    public IList<TripStopInfo> LoadTripStopInfo(IReadOnlyList<LexiconRule> rules, string tripId) =>
        LoadTripStopInfoAsync(rules, tripId).GetAwaiter().GetResult();

    public Task<IList<TripStopInfo>> LoadTripStopInfoAsync(IReadOnlyList<LexiconRule> rules, string tripId) =>
        GetAsync(Lifetime.Medium, rules, $"trip-stops:{tripId}", () => _readServices.LoadTripStopInfoAsync(rules, tripId));

    public Task<IList<RouteStop>> LoadTripStopInfoByRouteAsync(IReadOnlyList<LexiconRule> rules, string routeId) =>
        GetAsync(Lifetime.Medium, rules, $"route-stops:{routeId}", () => _readServices.LoadTripStopInfoByRouteAsync(rules, routeId));

    public Task<IList<RouteStop>> LoadTripStopInfoByAllRouteAsync(IReadOnlyList<LexiconRule> rules, string? agencyId = null) =>
        GetAsync(Lifetime.Long, rules, $"all-route-stops:{agencyId}", () => _readServices.LoadTripStopInfoByAllRouteAsync(rules, agencyId));

    /// <summary>
    /// The ids are joined in the order given, so the same ids in another order make a separate
    /// entry. Shapes take no rules, so Rules is null.
    /// </summary>
    public Task<IList<RouteShape>> LoadRouteShapesAsync(IList<string>? routeIds = null, IList<string>? tripIds = null) =>
        GetAsync(Lifetime.Medium, null, $"shapes:{string.Join(',', routeIds ?? [])}:{string.Join(',', tripIds ?? [])}",
            () => _readServices.LoadRouteShapesAsync(routeIds, tripIds));

    private async Task<T> GetAsync<T>(Lifetime lifetime, object? rules, string key, Func<Task<T>> read)
    {
        // The store's stops are replaced at each load of a feed.
        var feed = _staticStore.StopsById;
        // Example: after an import replaces StopsById, the stored Feed no longer matches, so the
        // next call reads again and stores the value with the new feed.
        if (_entries.TryGetValue(key, out var entry) && ReferenceEquals(entry.Feed, feed) && ReferenceEquals(entry.Rules, rules))
        {
            // The cached instance itself is returned, so a caller that changes it changes it for
            // every caller.
            return (T)entry.Value!;
        }

        // Two concurrent misses on one key both read, and the later write wins. A read that throws
        // stores nothing and passes the exception on.
        var value = await read();
        _entries[key] = new Entry(value, feed, rules, lifetime, DateTime.UtcNow);
        return value;
    }
}
