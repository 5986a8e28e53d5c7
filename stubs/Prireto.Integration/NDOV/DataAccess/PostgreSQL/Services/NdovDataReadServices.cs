// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): reads the timetable and the vehicles' messages.
using Npgsql;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.NDOV.DataAccess.Domain;
using Prireto.Integration.NDOV.DataAccess.Interfaces;
using Prireto.Integration.NDOV.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.NDOV.Domain.API;
using Prireto.Integration.NDOV.Interfaces;

namespace Prireto.Integration.NDOV.DataAccess.PostgreSQL.Services;

/// <summary>
/// Reads the ndov schema on each call. A trip id is <c>{DataOwnerCode}:{LinePlanningNumber}:{JourneyNumber}</c>, a
/// route id a line planning number, a stop id a user stop code, a vehicle label a KV6 vehicle number. Names pass
/// through the lexicon rules of their type: <c>Stop</c> (stop names) and <c>Headsign</c> (destinations).
/// </summary>
public class NdovDataReadServices : INdovDataReadServices
{
    private const string TripId = "j.data_owner_code || ':' || j.line_planning_number || ':' || j.journey_number";

    /// <summary>The KV6 messages of a vehicle standing at the message's stop; after the others that stop is passed.</summary>
    private static readonly string[] AtStopMessages = ["INIT", "DELAY", "ARRIVAL", "ONSTOP"];

    private readonly INdovDataContextFactory _contextFactory;
    private readonly INdovServicesSettingsProvider _settingsProvider;

    public NdovDataReadServices(INdovDataContextFactory contextFactory, INdovServicesSettingsProvider settingsProvider)
    {
        _contextFactory = contextFactory;
        _settingsProvider = settingsProvider;
    }

    public async Task<IList<LineDto>> LoadLinesAsync() =>
        await ReadAsync(
            "SELECT data_owner_code, line_planning_number, line_public_number, line_name, transport_type, line_color, line_text_color FROM ndov.lines ORDER BY 1, 2",
            r => new LineDto
            {
                DataOwnerCode = r.GetString(0),
                LinePlanningNumber = r.GetString(1),
                LinePublicNumber = r.GetString(2),
                LineName = r.GetString(3),
                TransportType = r.GetString(4),
                LineColor = r.GetString(5),
                LineTextColor = r.GetString(6)
            });

    public async Task<IList<RouteDestination>> LoadRouteDestinationsAsync(IReadOnlyList<LexiconRule> rules, string routeId) =>
        await ReadAsync(
            "SELECT DISTINCT d.dest_code, d.dest_name_full FROM ndov.journeys j JOIN ndov.destinations d USING (data_owner_code, dest_code) WHERE j.line_planning_number = $1 ORDER BY 2",
            r => new RouteDestination
            {
                RouteId = routeId,
                DestCode = r.GetString(0),
                DestinationName = GtfsStaticStore.ApplyRules(rules, "Headsign", r.GetString(1))
            },
            routeId);

    public async Task<IList<TripStopInfo>> LoadTripStopInfosAsync(IReadOnlyList<LexiconRule> rules, string tripId) =>
        await ReadAsync(
            $"SELECT j.user_stop_code, j.stop_order, s.name FROM ndov.journey_passes j JOIN ndov.user_stops s USING (data_owner_code, user_stop_code) WHERE {TripId} = $1 ORDER BY 2",
            r => new TripStopInfo
            {
                StopId = r.GetString(0),
                StopSequence = r.GetInt32(1),
                StopName = GtfsStaticStore.ApplyRules(rules, "Stop", r.GetString(2))
            },
            tripId);

    public Task<IList<StopByRoute>> LoadTripStopInfosByLineAsync(IReadOnlyList<LexiconRule> rules, string lineId) =>
        ReadLineStopsAsync(rules, lineId);

    public Task<IList<StopByRoute>> LoadTripStopInfosByAllLinesAsync(IReadOnlyList<LexiconRule> rules) =>
        ReadLineStopsAsync(rules, string.Empty);

    /// <summary>The last known position of each vehicle, or of the given one.</summary>
    public async Task<IList<VehiclePosition>> LoadVehiclePositionsAsync(string? vehicleNumber = null) =>
        await ReadAsync(
            """
            SELECT DISTINCT ON (vehicle_number) vehicle_number, latitude, longitude FROM ndov.vehicle_messages
            WHERE latitude IS NOT NULL AND $1 IN ('', vehicle_number::text) ORDER BY vehicle_number, recorded_at DESC
            """,
            r => new VehiclePosition
            {
                VehicleLabel = r.GetInt32(0).ToString(),
                Location = new GTFS.Domain.API.Location { Latitude = r.GetDouble(1), Longitude = r.GetDouble(2) }
            },
            vehicleNumber ?? string.Empty);

    /// <summary>A given <paramref name="stopId"/> keeps that stop only.</summary>
    public async Task<IList<RawStopMonitoring>> LoadRawStopMonitoringListAsync(IReadOnlyList<LexiconRule> rules, string agencyId,
        string tripId, string vehicleNumber, string? stopId, bool includePassed) =>
        (await ReadJourneyAsync(rules, agencyId, tripId, vehicleNumber))
        .Where(x => (includePassed || !x.Passed) && (stopId is null || x.Stop.StopId == stopId))
        .Select(x => x.Stop)
        .ToList();

    /// <summary>The stops of the journey of the vehicle's latest message on the line; null without one.</summary>
    public async Task<ShapeJourneyStop?> LoadShapeJourneyStopAsync(IReadOnlyList<LexiconRule> rules, string routeId, string vehicleNumber)
    {
        var journey = (await ReadAsync(
            $"SELECT j.data_owner_code, {TripId} FROM ndov.vehicle_messages j WHERE j.vehicle_number::text = $1 AND j.line_planning_number = $2 ORDER BY j.recorded_at DESC LIMIT 1",
            r => (AgencyId: r.GetString(0), TripId: r.GetString(1)),
            vehicleNumber, routeId)).FirstOrDefault();
        if (journey.TripId is null)
        {
            return null;
        }

        var stops = await ReadJourneyAsync(rules, journey.AgencyId, journey.TripId, vehicleNumber);
        return new ShapeJourneyStop
        {
            TripId = journey.TripId,
            VehicleLabel = vehicleNumber,
            Stops = stops.Select(x => new ShapeJourneyStopStop
            {
                StopId = x.Stop.StopId,
                Name = x.Stop.StopName,
                Sequence = x.Stop.StopSequence,
                Latitude = x.Stop.StopLatitude,
                Longitude = x.Stop.StopLongitude,
                HasPassed = x.Passed
            }).ToList()
        };
    }

    /// <summary>The first departure from the stop at or after <paramref name="arrivalTime"/> of each other line and
    /// destination; a journey's last stop has no departure.</summary>
    public async Task<IList<ConnectionRoute>> LoadConnectionRoutesAsync(string stopId, string routeId, TimeSpan arrivalTime) =>
        await ReadAsync(
            $"""
             SELECT DISTINCT ON (j.line_planning_number, pj.dest_code) j.data_owner_code, j.line_planning_number, l.line_public_number,
                    coalesce(d.dest_name_full, ''), {TripId}, j.target_departure_time
             FROM ndov.journey_passes j
             JOIN ndov.journeys pj USING (data_owner_code, line_planning_number, journey_number)
             JOIN ndov.lines l USING (data_owner_code, line_planning_number)
             LEFT JOIN ndov.destinations d USING (data_owner_code, dest_code)
             WHERE j.user_stop_code = $1 AND j.line_planning_number <> $2 AND j.target_departure_time >= $3
               AND EXISTS (SELECT 1 FROM ndov.journey_passes n WHERE (n.data_owner_code, n.line_planning_number, n.journey_number) =
                   (j.data_owner_code, j.line_planning_number, j.journey_number) AND n.stop_order > j.stop_order)
             ORDER BY j.line_planning_number, pj.dest_code, j.target_departure_time
             """,
            r => new ConnectionRoute
            {
                AgencyId = r.GetString(0),
                RouteId = r.GetString(1),
                RouteShortName = r.GetString(2),
                DestinationName = r.GetString(3),
                TripId = r.GetString(4),
                StopId = stopId,
                AimedDepartureTime = r.GetTimeSpan(5)
            },
            stopId, routeId, arrivalTime);

    /// <summary>
    /// The stops of the trip in order, placed by the vehicle's latest message of the trip: the stops before the
    /// message's stop are passed, and that stop too unless the vehicle stands at it; after END every stop is. The next
    /// stop of a vehicle on the trip is INCOMING_AT when it stands at it, else IN_TRANSIT_TO. Times are on the message's
    /// operating day (today without one); the expected ones are the aimed ones plus the message's punctuality.
    /// </summary>
    private async Task<List<(RawStopMonitoring Stop, bool Passed)>> ReadJourneyAsync(IReadOnlyList<LexiconRule> rules,
        string agencyId, string tripId, string vehicleNumber)
    {
        var rows = await ReadAsync(
            $"""
             SELECT p.user_stop_code, p.stop_order, s.name, s.stop_side_code, s.latitude, s.longitude, j.line_planning_number,
                    l.line_public_number, l.line_color, l.transport_type, coalesce(d.dest_name_full, ''),
                    (coalesce(m.operating_day, (now() AT TIME ZONE $4)::date) + p.target_arrival_time) AT TIME ZONE $4,
                    (coalesce(m.operating_day, (now() AT TIME ZONE $4)::date) + p.target_departure_time) AT TIME ZONE $4,
                    m.message_type, m.user_stop_code, m.punctuality, m.latitude, m.longitude, m.recorded_at
             FROM ndov.journeys j
             JOIN ndov.lines l USING (data_owner_code, line_planning_number)
             JOIN ndov.journey_passes p USING (data_owner_code, line_planning_number, journey_number)
             JOIN ndov.user_stops s USING (data_owner_code, user_stop_code)
             LEFT JOIN ndov.destinations d USING (data_owner_code, dest_code)
             LEFT JOIN LATERAL (SELECT * FROM ndov.vehicle_messages v WHERE v.vehicle_number::text = $3 AND
                 (v.data_owner_code, v.line_planning_number, v.journey_number) = (j.data_owner_code, j.line_planning_number, j.journey_number)
                 ORDER BY v.recorded_at DESC LIMIT 1) m ON true
             WHERE j.data_owner_code = $1 AND {TripId} = $2
             ORDER BY p.stop_order
             """,
            r =>
            {
                var delay = r.Get<int?>(15);
                var stop = new RawStopMonitoring
                {
                    StopId = r.GetString(0),
                    StopSequence = r.GetInt32(1),
                    StopName = GtfsStaticStore.ApplyRules(rules, "Stop", r.GetString(2)),
                    StopPlatformName = r.GetString(3),
                    StopLatitude = r.GetDouble(4),
                    StopLongitude = r.GetDouble(5),
                    RouteId = r.GetString(6),
                    RouteName = r.GetString(7),
                    RouteColor = r.GetString(8),
                    TransportMode = r.GetString(9),
                    DestinationName = GtfsStaticStore.ApplyRules(rules, "Headsign", r.GetString(10)),
                    TripId = tripId,
                    AimedArrivalDate = r.GetFieldValue<DateTimeOffset>(11),
                    AimedDepartureDate = r.GetFieldValue<DateTimeOffset>(12),
                    ArrivalDelay = delay,
                    VehicleLabel = vehicleNumber,
                    PositionLatitude = r.Get<double?>(16),
                    PositionLongitude = r.Get<double?>(17),
                    RecordedAt = r.Get<DateTimeOffset>(18)
                };
                stop.ExpectedArrivalDate = delay is null ? null : stop.AimedArrivalDate.AddSeconds(delay.Value);
                stop.ExpectedDepartureDate = delay is null ? null : stop.AimedDepartureDate.AddSeconds(delay.Value);
                return (Stop: stop, MessageType: r.Get<string>(13), MessageStop: r.Get<string>(14));
            },
            agencyId, tripId, vehicleNumber, _settingsProvider.Get().TimeZoneInfo);

        var message = rows.FirstOrDefault();
        var messageStopIndex = rows.FindIndex(x => x.MessageStop == x.Stop.StopId);
        var atStop = AtStopMessages.Contains(message.MessageType);
        var journey = rows.Select((x, i) => (x.Stop, Passed: message.MessageType == "END" || i < messageStopIndex || (i == messageStopIndex && !atStop))).ToList();
        var next = journey.FindIndex(x => !x.Passed);
        if (message.MessageType is not null && next >= 0)
        {
            journey[next].Stop.CurrentStatus = next == messageStopIndex ? "INCOMING_AT" : "IN_TRANSIT_TO";
        }

        return journey;
    }

    private async Task<IList<StopByRoute>> ReadLineStopsAsync(IReadOnlyList<LexiconRule> rules, string lineId) =>
        await ReadAsync(
            """
            SELECT p.line_planning_number, p.user_stop_code, min(p.stop_order), s.name
            FROM ndov.journey_passes p JOIN ndov.user_stops s USING (data_owner_code, user_stop_code)
            WHERE $1 IN ('', p.line_planning_number)
            GROUP BY 1, 2, 4
            ORDER BY 1, 3, 2
            """,
            r => new StopByRoute
            {
                RouteId = r.GetString(0),
                StopId = r.GetString(1),
                StopSequence = r.GetInt32(2),
                StopName = GtfsStaticStore.ApplyRules(rules, "Stop", r.GetString(3))
            },
            lineId);

    private async Task<List<T>> ReadAsync<T>(string sql, Func<NpgsqlDataReader, T> map, params object[] parameters)
    {
        await using var context = await _contextFactory.CreateAsync();
        return await context.ReadAsync(sql, map, parameters);
    }
}
