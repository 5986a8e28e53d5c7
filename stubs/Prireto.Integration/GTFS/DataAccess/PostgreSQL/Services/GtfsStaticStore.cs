// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the static feed held in memory.
using System.Collections.Frozen;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Entities.Enumerations;
using TimeZoneConverter;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

/// <summary>
/// The static feed of the gtfs schema, loaded whole by <see cref="RefreshAsync"/>; <see cref="UpdateRoutesAsync"/> and
/// <see cref="UpdateStopsAsync"/> reload the routes or the stops alone, with their NDOV links when the operator has
/// NDOV information. Names pass through the lexicon rules of their type: <c>Stop</c> (stop_name), <c>Route</c>
/// (route_long_name), <c>Headsign</c> (trip_headsign). Times are seconds after the start of the service day.
/// </summary>
public class GtfsStaticStore : IGtfsStaticStore
{
    private const int ServiceAdded = 1;

    private readonly IGTFSDataReadContextFactory _contextFactory;
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _refreshing;
    private FrozenDictionary<string, ServiceCalendar> _calendarByServiceId = FrozenDictionary<string, ServiceCalendar>.Empty;
    private FrozenDictionary<(string ServiceId, DateOnly Date), int> _exceptionTypeByServiceDate = FrozenDictionary<(string ServiceId, DateOnly Date), int>.Empty;

    public GtfsStaticStore(IGTFSDataReadContextFactory contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public FrozenDictionary<string, AgencyDto> AgenciesById { get; private set; } = FrozenDictionary<string, AgencyDto>.Empty;
    public FrozenDictionary<string, TimeZoneInfo> TimeZoneInfoByAgencyId { get; private set; } = FrozenDictionary<string, TimeZoneInfo>.Empty;
    public FrozenDictionary<string, RouteDto> RoutesById { get; private set; } = FrozenDictionary<string, RouteDto>.Empty;
    public FrozenDictionary<long, StopDto> StopsByPk { get; private set; } = FrozenDictionary<long, StopDto>.Empty;
    public FrozenDictionary<string, StopDto> StopsById { get; private set; } = FrozenDictionary<string, StopDto>.Empty;
    public FrozenDictionary<string, TripDto> TripsById { get; private set; } = FrozenDictionary<string, TripDto>.Empty;
    public FrozenDictionary<long, TripInfo> TripInfoByTripPk { get; private set; } = FrozenDictionary<long, TripInfo>.Empty;
    public FrozenDictionary<string, TripInfo[]> TripInfoByRouteId { get; private set; } = FrozenDictionary<string, TripInfo[]>.Empty;
    public FrozenDictionary<long, StopInfo[]> StopInfoByTripPk { get; private set; } = FrozenDictionary<long, StopInfo[]>.Empty;

    /// <summary>The shape of each trip, empty for a trip without one.</summary>
    public FrozenDictionary<long, ShapePoint[]> ShapesByTripPk { get; private set; } = FrozenDictionary<long, ShapePoint[]>.Empty;

    /// <summary>The departures at each stop, by departure time; the last stop of a trip has none.</summary>
    public FrozenDictionary<long, ScheduledDeparture[]> ScheduledDeparturesByStopPk { get; private set; } = FrozenDictionary<long, ScheduledDeparture[]>.Empty;

    public FrozenDictionary<string, TransferDto[]> TransfersByFromStopId { get; private set; } = FrozenDictionary<string, TransferDto[]>.Empty;
    public FrozenDictionary<string, string> StopIdByNdovStopCode { get; private set; } = FrozenDictionary<string, string>.Empty;
    public FrozenDictionary<string, IReadOnlyList<string>> NdovStopCodesByStopId { get; private set; } = FrozenDictionary<string, IReadOnlyList<string>>.Empty;
    public FrozenDictionary<string, string> NdovPlanningNumberByRouteId { get; private set; } = FrozenDictionary<string, string>.Empty;
    public FrozenDictionary<string, IReadOnlyList<string>> RouteIdsByNdovPlanningNumber { get; private set; } = FrozenDictionary<string, IReadOnlyList<string>>.Empty;

    /// <summary>calendar_dates first (1 added, 2 removed), else the calendar's weekday within its start and end dates.</summary>
    public bool IsServiceActiveOnDate(string serviceId, DateOnly date)
    {
        if (_exceptionTypeByServiceDate.TryGetValue((serviceId, date), out var exceptionType))
        {
            return exceptionType == ServiceAdded;
        }

        return _calendarByServiceId.TryGetValue(serviceId, out var calendar) && calendar.StartDate <= date &&
               date <= calendar.EndDate && calendar.ActiveByDayOfWeek[(int)date.DayOfWeek];
    }

    /// <summary>Measured between the stop and the vehicle projected on the shape (shape_dist_traveled is in the feed's
    /// own unit, so it is not used); null for a stop the static feed does not hold or a shape of fewer than two points.</summary>
    public double? GetDistanceToStop(string stopId, double? shapeDistTravelled, ShapePoint[] shape, double vehicleDistance)
    {
        if (shape.Length < 2 || !StopsById.TryGetValue(stopId, out var stop))
        {
            return null;
        }

        return DistanceHelper.GetShapePointDistance(new ShapePoint(stop.Latitude, stop.Longitude), shape) - vehicleDistance;
    }

    /// <summary>The routes linked to the planning number that have trips.</summary>
    public Task<IList<string>> GetActiveRouteIdsForLineAsync(string lineId) =>
        Task.FromResult<IList<string>>(RouteIdsByNdovPlanningNumber.TryGetValue(lineId, out var routeIds)
            ? routeIds.Where(TripInfoByRouteId.ContainsKey).ToList()
            : []);

    /// <summary>Completes once a refresh has loaded the feed.</summary>
    public Task WaitUntilReadyAsync() => _ready.Task;

    public bool TryStartRefresh() => Interlocked.CompareExchange(ref _refreshing, 1, 0) == 0;

    /// <summary>Loads the whole feed, then releases the refresh claimed by <see cref="TryStartRefresh"/>.</summary>
    public async Task RefreshAsync(IReadOnlyList<LexiconRule> rules, bool hasNdovInfo)
    {
        await _loadLock.WaitAsync();
        try
        {
            await using var context = await _contextFactory.CreateAsync();
            var agencies = await context.ReadAsync("SELECT agency_id, agency_name, agency_timezone FROM gtfs.agency",
                r => (Agency: new AgencyDto { Id = r.GetString(0), Name = r.GetString(1) }, TimeZone: r.GetString(2)));
            await LoadRoutesAsync(context, rules, hasNdovInfo);
            await LoadStopsAsync(context, rules, hasNdovInfo);
            var trips = await context.ReadAsync(
                "SELECT trip_pk, trip_id, route_id, service_id, trip_short_name, trip_headsign, direction_id, block_id, shape_id, bikes_allowed FROM gtfs.trips",
                r => (RouteId: r.GetString(2), Trip: new TripDto
                {
                    TripPk = r.GetInt64(0),
                    Id = r.GetString(1),
                    ServiceId = r.GetString(3),
                    ShortName = r.GetString(4),
                    Headsign = r.GetString(5),
                    NormalizedHeadsign = ApplyRules(rules, "Headsign", r.GetString(5)),
                    Direction = r.Get<int?>(6)?.ToString() ?? string.Empty,
                    BlockId = int.TryParse(r.Get<string>(7), out var blockId) ? blockId : null,
                    ShapeId = r.Get<string>(8),
                    BikesAllowed = r.Get<int?>(9)
                }));
            var stopTimes = await context.ReadAsync(
                """
                SELECT t.trip_pk, s.stop_pk, st.stop_sequence, extract(epoch FROM st.arrival_time)::int,
                       extract(epoch FROM st.departure_time)::int, st.shape_dist_traveled
                FROM gtfs.stop_times st JOIN gtfs.trips t USING (trip_id) JOIN gtfs.stops s USING (stop_id)
                ORDER BY t.trip_pk, st.stop_sequence
                """,
                r => (TripPk: r.GetInt64(0), Stop: new StopInfo
                {
                    StopPk = r.GetInt64(1),
                    StopSequence = r.GetInt32(2),
                    ArrivalSeconds = r.GetInt32(3),
                    DepartureSeconds = r.GetInt32(4),
                    ShapeDistTravelled = r.Get<double?>(5)
                }));
            var shapes = (await context.ReadAsync(
                    "SELECT shape_id, shape_pt_lat, shape_pt_lon FROM gtfs.shapes ORDER BY shape_id, shape_pt_sequence",
                    r => (ShapeId: r.GetString(0), Point: new ShapePoint(r.GetDouble(1), r.GetDouble(2)))))
                .GroupBy(x => x.ShapeId).ToDictionary(g => g.Key, g => g.Select(x => x.Point).ToArray());
            var transfers = await context.ReadAsync(
                "SELECT from_stop_id, to_stop_id, from_route_id, to_route_id, from_trip_id, to_trip_id, transfer_type, min_transfer_time FROM gtfs.transfers",
                r => (FromStopId: r.GetString(0), Transfer: new TransferDto
                {
                    ToStopId = r.GetString(1),
                    FromRouteId = r.Get<string>(2),
                    ToRouteId = r.Get<string>(3),
                    FromTripId = r.Get<string>(4),
                    ToTripId = r.Get<string>(5),
                    TransferType = r.GetInt32(6),
                    MinTransferTime = r.Get<int?>(7)
                }));
            var calendars = await context.ReadAsync(
                "SELECT service_id, sunday, monday, tuesday, wednesday, thursday, friday, saturday, start_date, end_date FROM gtfs.calendar",
                r => (ServiceId: r.GetString(0), Calendar: new ServiceCalendar(Enumerable.Range(1, 7).Select(r.GetBoolean).ToArray(),
                    r.GetFieldValue<DateOnly>(8), r.GetFieldValue<DateOnly>(9))));
            var calendarDates = await context.ReadAsync("SELECT service_id, date, exception_type FROM gtfs.calendar_dates",
                r => (Key: (r.GetString(0), r.GetFieldValue<DateOnly>(1)), ExceptionType: r.GetInt32(2)));

            AgenciesById = agencies.ToFrozenDictionary(x => x.Agency.Id, x => x.Agency);
            TimeZoneInfoByAgencyId = agencies.ToFrozenDictionary(x => x.Agency.Id, x => TZConvert.GetTimeZoneInfo(x.TimeZone));
            TripsById = trips.ToFrozenDictionary(x => x.Trip.Id, x => x.Trip);
            StopInfoByTripPk = stopTimes.GroupBy(x => x.TripPk).ToFrozenDictionary(g => g.Key, g => g.Select(x => x.Stop).ToArray());
            ShapesByTripPk = trips.ToFrozenDictionary(x => x.Trip.TripPk, x => shapes.GetValueOrDefault(x.Trip.ShapeId ?? string.Empty, []));
            TransfersByFromStopId = transfers.GroupBy(x => x.FromStopId).ToFrozenDictionary(g => g.Key, g => g.Select(x => x.Transfer).ToArray());
            _calendarByServiceId = calendars.ToFrozenDictionary(x => x.ServiceId, x => x.Calendar);
            _exceptionTypeByServiceDate = calendarDates.ToFrozenDictionary(x => x.Key, x => x.ExceptionType);
            BuildTripInfos(trips);
            _ready.TrySetResult();
        }
        finally
        {
            _loadLock.Release();
            Volatile.Write(ref _refreshing, 0);
        }
    }

    /// <summary>Reloads the routes; the trips are joined to the reloaded routes again.</summary>
    public async Task UpdateRoutesAsync(IReadOnlyList<LexiconRule> rules, bool hasNdovInfo)
    {
        await _loadLock.WaitAsync();
        try
        {
            await using var context = await _contextFactory.CreateAsync();
            await LoadRoutesAsync(context, rules, hasNdovInfo);
            BuildTripInfos(TripInfoByTripPk.Values.Select(x => (x.Route.Id, x.Trip)).ToList());
        }
        finally
        {
            _loadLock.Release();
        }
    }

    public async Task UpdateStopsAsync(IReadOnlyList<LexiconRule> rules, bool hasNdovInfo)
    {
        await _loadLock.WaitAsync();
        try
        {
            await using var context = await _contextFactory.CreateAsync();
            await LoadStopsAsync(context, rules, hasNdovInfo);
        }
        finally
        {
            _loadLock.Release();
        }
    }

    /// <summary>The route's shortcut (its line reference) is its NDOV planning number when it has one, else its short name.</summary>
    private async Task LoadRoutesAsync(GTFSDataReadContext context, IReadOnlyList<LexiconRule> rules, bool hasNdovInfo)
    {
        var planningNumbers = hasNdovInfo
            ? await context.ReadAsync("SELECT route_id, ndov_planning_number FROM gtfs.ndov_planning_numbers",
                r => (RouteId: r.GetString(0), PlanningNumber: r.GetString(1)))
            : [];
        var planningNumberByRouteId = planningNumbers.ToFrozenDictionary(x => x.RouteId, x => x.PlanningNumber);
        var routes = await context.ReadAsync(
            "SELECT route_id, agency_id, route_short_name, route_long_name, route_desc, route_type, route_url, route_color, route_text_color FROM gtfs.routes",
            r => new RouteDto
            {
                Id = r.GetString(0),
                AgencyId = r.GetString(1),
                ShortName = r.GetString(2),
                LongName = r.GetString(3),
                NormalizedLongName = ApplyRules(rules, "Route", r.GetString(3)),
                Description = r.GetString(4),
                Shortcut = planningNumberByRouteId.GetValueOrDefault(r.GetString(0), r.GetString(2)),
                Type = ((RouteType)r.GetInt32(5)).ToString(),
                Url = r.GetString(6),
                Color = r.GetString(7),
                TextColor = r.GetString(8)
            });

        RoutesById = routes.ToFrozenDictionary(x => x.Id);
        NdovPlanningNumberByRouteId = planningNumberByRouteId;
        RouteIdsByNdovPlanningNumber = planningNumbers.GroupBy(x => x.PlanningNumber)
            .ToFrozenDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(x => x.RouteId).ToList());
    }

    /// <summary>A stop's normalized name is empty when no rule changes it; its TTS name is the name after the rules.</summary>
    private async Task LoadStopsAsync(GTFSDataReadContext context, IReadOnlyList<LexiconRule> rules, bool hasNdovInfo)
    {
        var stopCodes = hasNdovInfo
            ? await context.ReadAsync("SELECT ndov_stop_code, stop_id FROM gtfs.ndov_stop_codes ORDER BY ndov_stop_code",
                r => (StopCode: r.GetString(0), StopId: r.GetString(1)))
            : [];
        var stops = await context.ReadAsync(
            """
            SELECT stop_pk, stop_id, stop_code, stop_name, stop_desc, stop_lat, stop_lon, zone_id, stop_url, location_type,
                   parent_station, stop_timezone, wheelchair_boarding, level_id, platform_code
            FROM gtfs.stops
            """,
            r =>
            {
                var name = r.GetString(3);
                var normalizedName = ApplyRules(rules, "Stop", name);
                return new StopDto
                {
                    StopPk = r.GetInt64(0),
                    Id = r.GetString(1),
                    Code = r.GetString(2),
                    Name = name,
                    NormalizedName = normalizedName == name ? string.Empty : normalizedName,
                    NormalizedTtsName = normalizedName,
                    Description = r.GetString(4),
                    Latitude = r.GetDouble(5),
                    Longitude = r.GetDouble(6),
                    Zone = r.GetString(7),
                    Url = r.GetString(8),
                    LocationType = r.Get<int?>(9),
                    ParentStation = r.GetString(10),
                    Timezone = r.GetString(11),
                    WheelchairBoarding = r.Get<int?>(12)?.ToString() ?? string.Empty,
                    LevelId = r.GetString(13),
                    PlatformCode = r.GetString(14)
                };
            });

        StopsByPk = stops.ToFrozenDictionary(x => x.StopPk);
        StopsById = stops.ToFrozenDictionary(x => x.Id);
        StopIdByNdovStopCode = stopCodes.ToFrozenDictionary(x => x.StopCode, x => x.StopId);
        NdovStopCodesByStopId = stopCodes.GroupBy(x => x.StopId)
            .ToFrozenDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(x => x.StopCode).ToList());
    }

    /// <summary>The trip infos of the trips whose route and stop times are held, and the departures at each stop.</summary>
    private void BuildTripInfos(IEnumerable<(string RouteId, TripDto Trip)> trips)
    {
        var tripInfos = new List<TripInfo>();
        foreach (var (routeId, trip) in trips)
        {
            if (!RoutesById.TryGetValue(routeId, out var route) || !StopInfoByTripPk.TryGetValue(trip.TripPk, out var stops))
            {
                continue;
            }

            tripInfos.Add(new TripInfo
            {
                Trip = trip,
                Route = route,
                FirstStopPk = stops[0].StopPk,
                FirstStopSequence = stops[0].StopSequence,
                FirstDepartureSeconds = stops[0].DepartureSeconds,
                FirstDepartureTime = TimeSpan.FromSeconds(stops[0].DepartureSeconds),
                LastStopPk = stops[^1].StopPk,
                LastStopSequence = stops[^1].StopSequence,
                LastArrivalSeconds = stops[^1].ArrivalSeconds,
                LastArrivalTime = TimeSpan.FromSeconds(stops[^1].ArrivalSeconds)
            });
        }

        TripInfoByTripPk = tripInfos.ToFrozenDictionary(x => x.Trip.TripPk);
        TripInfoByRouteId = tripInfos.GroupBy(x => x.Route.Id)
            .ToFrozenDictionary(g => g.Key, g => g.OrderBy(x => x.FirstDepartureSeconds).ToArray());
        ScheduledDeparturesByStopPk = tripInfos
            .SelectMany(tripInfo => StopInfoByTripPk[tripInfo.Trip.TripPk].SkipLast(1).Select((stop, index) => (stop.StopPk,
                Departure: new ScheduledDeparture { TripInfo = tripInfo, StopIndex = index, DepartureSeconds = stop.DepartureSeconds })))
            .GroupBy(x => x.StopPk)
            .ToFrozenDictionary(g => g.Key, g => g.Select(x => x.Departure).OrderBy(x => x.DepartureSeconds).ToArray());
    }

    internal static string ApplyRules(IReadOnlyList<LexiconRule> rules, string type, string text) =>
        rules.Where(x => x.Type.Equals(type, StringComparison.OrdinalIgnoreCase))
            .Aggregate(text, (current, rule) => current.Replace(rule.OldChars, rule.NewChars, StringComparison.OrdinalIgnoreCase));

    /// <summary>A row of calendar.txt; the weekdays are indexed by <see cref="DayOfWeek"/>.</summary>
    private record ServiceCalendar(bool[] ActiveByDayOfWeek, DateOnly StartDate, DateOnly EndDate);
}
