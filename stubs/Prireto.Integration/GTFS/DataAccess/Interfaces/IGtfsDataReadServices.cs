// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): reading the stored static feed.
using Prireto.Common.Core;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Domain.API;
using Prireto.Integration.GTFS.Entities.Enumerations;

namespace Prireto.Integration.GTFS.DataAccess.Interfaces;

public interface IGtfsDataReadServices
{
    Route? LoadRouteById(string routeId);

    Task<Route?> LoadRouteByIdAsync(string routeId);

    IList<Route> LoadRoutes();

    Task<IList<Route>> LoadRoutesAsync(string? agencyId = null);

    Stop? LoadStopById(IReadOnlyList<LexiconRule> rules, string stopId);

    Task<Stop?> LoadStopByIdAsync(IReadOnlyList<LexiconRule> rules, string stopId);

    Task<IList<Stop>> LoadStopsAsync(IReadOnlyList<LexiconRule> rules);

    Task<PagedResult<Stop>> LoadStopsAsync(IReadOnlyList<LexiconRule> rules, DynamicFilterParams filterParams);

    Task<List<Stop>> LoadStopByTypeAsync(IReadOnlyList<LexiconRule> rules, StopType type);

    IList<RouteDestination> LoadRouteDestinations(IReadOnlyList<LexiconRule> rules, string routeId);

    Task<IList<RouteDestination>> LoadRouteDestinationsAsync(IReadOnlyList<LexiconRule> rules, string routeId);

    IList<TripStopInfo> LoadTripStopInfo(IReadOnlyList<LexiconRule> rules, string tripId);

    Task<IList<TripStopInfo>> LoadTripStopInfoAsync(IReadOnlyList<LexiconRule> rules, string tripId);

    Task<IList<RouteStop>> LoadTripStopInfoByRouteAsync(IReadOnlyList<LexiconRule> rules, string routeId);

    Task<IList<RouteStop>> LoadTripStopInfoByAllRouteAsync(IReadOnlyList<LexiconRule> rules, string? agencyId = null);

    Task<IList<RouteShape>> LoadRouteShapesAsync(IList<string>? routeIds = null, IList<string>? tripIds = null);
}
