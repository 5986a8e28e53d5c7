// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): reads the static feed of the gtfs schema.
using Npgsql;
using Prireto.Common.Core;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Domain.API;
using Prireto.Integration.GTFS.Entities.Enumerations;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

/// <summary>
/// Reads the static feed from the gtfs schema on each call. Names pass through the lexicon rules of their type as
/// <see cref="GtfsStaticStore"/> applies them: <c>Stop</c> (stop_name), <c>Headsign</c> (trip_headsign). An empty
/// agency id means every agency. The synchronous members wait for their asynchronous twins.
/// </summary>
public class GtfsDataReadServices : IGtfsDataReadServices
{
    private const string RouteColumns =
        "route_id, agency_id, route_short_name, route_long_name, route_desc, route_type, route_url, route_color, route_text_color";

    private const string StopColumns =
        "stop_id, stop_code, stop_name, stop_desc, stop_lat, stop_lon, zone_id, stop_url, location_type, parent_station, stop_timezone, wheelchair_boarding, level_id, platform_code";

    private readonly IGTFSDataReadContextFactory _contextFactory;

    public GtfsDataReadServices(IGTFSDataReadContextFactory contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public Route? LoadRouteById(string routeId) => LoadRouteByIdAsync(routeId).GetAwaiter().GetResult();

    public async Task<Route?> LoadRouteByIdAsync(string routeId) =>
        (await ReadAsync($"SELECT {RouteColumns} FROM gtfs.routes WHERE route_id = $1", ToRoute, routeId)).FirstOrDefault();

    public IList<Route> LoadRoutes() => LoadRoutesAsync().GetAwaiter().GetResult();

    public async Task<IList<Route>> LoadRoutesAsync(string? agencyId = null) =>
        await ReadAsync($"SELECT {RouteColumns} FROM gtfs.routes WHERE $1 IN ('', agency_id) ORDER BY route_id", ToRoute, agencyId ?? string.Empty);

    public Stop? LoadStopById(IReadOnlyList<LexiconRule> rules, string stopId) =>
        LoadStopByIdAsync(rules, stopId).GetAwaiter().GetResult();

    public async Task<Stop?> LoadStopByIdAsync(IReadOnlyList<LexiconRule> rules, string stopId) =>
        (await ReadStopsAsync(rules, "WHERE stop_id = $1", stopId)).FirstOrDefault();

    public async Task<IList<Stop>> LoadStopsAsync(IReadOnlyList<LexiconRule> rules) => await ReadStopsAsync(rules, string.Empty);

    /// <summary>One page of the stops by stop id; each filter keeps the stops whose field (a member of
    /// <see cref="Stop"/> by name, without case) holds the value without case; filters on other names are ignored.</summary>
    public async Task<PagedResult<Stop>> LoadStopsAsync(IReadOnlyList<LexiconRule> rules, DynamicFilterParams filterParams)
    {
        var pageNumber = Math.Max(1, filterParams.PageNumber);
        var pageSize = filterParams.PageSize > 0 ? filterParams.PageSize : new PaginationParams().PageSize;
        IEnumerable<Stop> stops = await ReadStopsAsync(rules, string.Empty);
        foreach (var (field, value) in filterParams.Filters)
        {
            var property = typeof(Stop).GetProperties().FirstOrDefault(x => x.Name.Equals(field, StringComparison.OrdinalIgnoreCase));
            if (property is not null)
            {
                stops = stops.Where(x => $"{property.GetValue(x)}".Contains(value, StringComparison.OrdinalIgnoreCase));
            }
        }

        var matching = stops.ToList();
        return new PagedResult<Stop>
        {
            Items = matching.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToList(),
            TotalCount = matching.Count,
            PageNumber = pageNumber,
            PageSize = pageSize
        };
    }

    /// <summary>A stop without a location_type is a <see cref="StopType.Stop"/>.</summary>
    public Task<List<Stop>> LoadStopByTypeAsync(IReadOnlyList<LexiconRule> rules, StopType type) =>
        ReadStopsAsync(rules, "WHERE coalesce(location_type, 0) = $1", (int)type);

    public IList<RouteDestination> LoadRouteDestinations(IReadOnlyList<LexiconRule> rules, string routeId) =>
        LoadRouteDestinationsAsync(rules, routeId).GetAwaiter().GetResult();

    public async Task<IList<RouteDestination>> LoadRouteDestinationsAsync(IReadOnlyList<LexiconRule> rules, string routeId) =>
        (await ReadAsync(
            "SELECT DISTINCT direction_id, trip_headsign FROM gtfs.trips WHERE route_id = $1 ORDER BY direction_id, trip_headsign",
            r => new RouteDestination
            {
                RouteId = routeId,
                DirectionId = r.Get<int?>(0),
                Headsign = GtfsStaticStore.ApplyRules(rules, "Headsign", r.GetString(1))
            },
            routeId)).DistinctBy(x => (x.DirectionId, x.Headsign)).ToList();

    public IList<TripStopInfo> LoadTripStopInfo(IReadOnlyList<LexiconRule> rules, string tripId) =>
        LoadTripStopInfoAsync(rules, tripId).GetAwaiter().GetResult();

    public async Task<IList<TripStopInfo>> LoadTripStopInfoAsync(IReadOnlyList<LexiconRule> rules, string tripId) =>
        await ReadAsync(
            "SELECT st.stop_id, st.stop_sequence, s.stop_name FROM gtfs.stop_times st JOIN gtfs.stops s USING (stop_id) WHERE st.trip_id = $1 ORDER BY st.stop_sequence",
            r => new TripStopInfo
            {
                StopId = r.GetString(0),
                StopSequence = r.GetInt32(1),
                StopName = GtfsStaticStore.ApplyRules(rules, "Stop", r.GetString(2))
            },
            tripId);

    public Task<IList<RouteStop>> LoadTripStopInfoByRouteAsync(IReadOnlyList<LexiconRule> rules, string routeId) =>
        ReadRouteStopsAsync(rules, "t.route_id = $1", routeId);

    public Task<IList<RouteStop>> LoadTripStopInfoByAllRouteAsync(IReadOnlyList<LexiconRule> rules, string? agencyId = null) =>
        ReadRouteStopsAsync(rules, "$1 IN ('', r.agency_id)", agencyId ?? string.Empty);

    /// <summary>The shapes of the routes' trips; null or empty lists do not filter.</summary>
    public async Task<IList<RouteShape>> LoadRouteShapesAsync(IList<string>? routeIds = null, IList<string>? tripIds = null)
    {
        var points = await ReadAsync(
            """
            SELECT t.route_id, t.shape_id, sh.shape_pt_lat, sh.shape_pt_lon
            FROM (SELECT DISTINCT route_id, shape_id FROM gtfs.trips
                  WHERE (cardinality($1::text[]) = 0 OR route_id = ANY($1)) AND (cardinality($2::text[]) = 0 OR trip_id = ANY($2))) t
            JOIN gtfs.shapes sh USING (shape_id)
            ORDER BY t.route_id, t.shape_id, sh.shape_pt_sequence
            """,
            r => (RouteId: r.GetString(0), ShapeId: r.GetString(1), Point: new ShapePoint(r.GetDouble(2), r.GetDouble(3))),
            routeIds?.ToArray() ?? [], tripIds?.ToArray() ?? []);
        return points.GroupBy(x => (x.RouteId, x.ShapeId))
            .Select(g => new RouteShape { RouteId = g.Key.RouteId, ShapeId = g.Key.ShapeId, Points = g.Select(x => x.Point).ToArray() })
            .ToList();
    }

    private async Task<List<T>> ReadAsync<T>(string sql, Func<NpgsqlDataReader, T> map, params object[] parameters)
    {
        await using var context = await _contextFactory.CreateAsync();
        return await context.ReadAsync(sql, map, parameters);
    }

    private Task<List<Stop>> ReadStopsAsync(IReadOnlyList<LexiconRule> rules, string where, params object[] parameters) =>
        ReadAsync($"SELECT {StopColumns} FROM gtfs.stops {where} ORDER BY stop_id", r => new Stop
        {
            StopId = r.GetString(0),
            StopCode = r.GetString(1),
            StopName = GtfsStaticStore.ApplyRules(rules, "Stop", r.GetString(2)),
            OriginalStopName = r.GetString(2),
            StopDesc = r.GetString(3),
            StopLat = r.GetDouble(4),
            StopLon = r.GetDouble(5),
            ZoneId = r.GetString(6),
            StopUrl = r.GetString(7),
            LocationType = r.Get<int?>(8),
            ParentStation = r.GetString(9),
            StopTimezone = r.GetString(10),
            WheelchairBoarding = r.Get<int?>(11) ?? 0,
            LevelId = r.GetString(12),
            PlatformCode = r.GetString(13)
        }, parameters);

    private async Task<IList<RouteStop>> ReadRouteStopsAsync(IReadOnlyList<LexiconRule> rules, string where, string parameter) =>
        await ReadAsync(
            $"""
             SELECT t.route_id, st.stop_id, min(st.stop_sequence), s.stop_name
             FROM gtfs.trips t JOIN gtfs.routes r USING (route_id) JOIN gtfs.stop_times st USING (trip_id) JOIN gtfs.stops s USING (stop_id)
             WHERE {where}
             GROUP BY t.route_id, st.stop_id, s.stop_name
             ORDER BY t.route_id, 3, st.stop_id
             """,
            r => new RouteStop
            {
                RouteId = r.GetString(0),
                StopId = r.GetString(1),
                StopSequence = r.GetInt32(2),
                StopName = GtfsStaticStore.ApplyRules(rules, "Stop", r.GetString(3))
            },
            parameter);

    private static Route ToRoute(NpgsqlDataReader r) => new()
    {
        RouteId = r.GetString(0),
        AgencyId = r.GetString(1),
        RouteShortName = r.GetString(2),
        RouteLongName = r.GetString(3),
        RouteDesc = r.GetString(4),
        RouteType = r.GetInt32(5),
        RouteUrl = r.GetString(6),
        RouteColor = r.GetString(7),
        RouteTextColor = r.GetString(8)
    };
}
