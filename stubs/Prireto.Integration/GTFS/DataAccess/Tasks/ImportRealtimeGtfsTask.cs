// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the import of the realtime feed.
using System.Collections.Frozen;
using System.Globalization;
using Microsoft.Extensions.Logging;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Interfaces;
using TransitRealtime;

namespace Prireto.Integration.GTFS.DataAccess.Tasks;

/// <summary>
/// Downloads the realtime feed, stores it and replaces the realtime state with its entities: the vehicle positions (by
/// the vehicle's label, else its id, else the entity id), the trip updates (by trip, route and trip, vehicle label and
/// trip, numeric vehicle id and trip), the stops it adds (names through the <c>Stop</c> lexicon rules), the trip
/// modifications (by entity id) and their shapes (by shape id). Deleted entities are left out.
/// </summary>
public class ImportRealtimeGtfsTask
{
    private readonly IGTFSServices _gtfsServices;
    private readonly IGTFSRealTimeDataWriteServices _writeServices;
    private readonly IGtfsRealtimeStateWriter _stateWriter;
    private readonly ILogger<ImportRealtimeGtfsTask> _logger;

    public ImportRealtimeGtfsTask(IGTFSServices gtfsServices, IGTFSRealTimeDataWriteServices writeServices,
        IGtfsRealtimeStateWriter stateWriter, ILoggerFactory loggerFactory)
    {
        _gtfsServices = gtfsServices;
        _writeServices = writeServices;
        _stateWriter = stateWriter;
        _logger = loggerFactory.CreateLogger<ImportRealtimeGtfsTask>();
    }

    public async Task ExecuteAsync(TimeSpan timeout, IReadOnlyList<LexiconRule> rules)
    {
        using var cts = new CancellationTokenSource(timeout);
        var feed = await _gtfsServices.LoadRealtimeFeedAsync(cts.Token);
        await _writeServices.AddFeedAsync(feed);

        var positions = new Dictionary<string, MTVehiclePosition>();
        var byTrip = new Dictionary<string, MTTripUpdate>();
        var byRoute = new Dictionary<(string, string), MTTripUpdate>();
        var byLabel = new Dictionary<(string, string), MTTripUpdate>();
        var byVehicleId = new Dictionary<(long, string), MTTripUpdate>();
        var stops = new Dictionary<string, StopDto>();
        var modifications = new Dictionary<string, TripModifications>();
        var shapes = new Dictionary<string, ShapePoint[]>();
        foreach (var entity in feed.Entity.Where(x => !x.IsDeleted))
        {
            if (entity.Vehicle is { } vehicle)
            {
                var position = ToPosition(entity.Id, vehicle, feed.Header.FeedVersion);
                positions[position.LabelDisplay] = position;
            }

            if (entity.TripUpdate is { Trip.TripId: { Length: > 0 } tripId } update)
            {
                var tripUpdate = ToTripUpdate(update);
                byTrip[tripId] = tripUpdate;
                if (update.Trip.HasRouteId)
                {
                    byRoute[(update.Trip.RouteId, tripId)] = tripUpdate;
                }

                if (update.Vehicle is { HasLabel: true })
                {
                    byLabel[(update.Vehicle.Label, tripId)] = tripUpdate;
                }

                if (long.TryParse(update.Vehicle?.Id, out var vehicleId))
                {
                    byVehicleId[(vehicleId, tripId)] = tripUpdate;
                }
            }

            if (entity.Stop is { } stop)
            {
                var name = stop.StopName.GetText();
                var normalizedName = GtfsStaticStore.ApplyRules(rules, "Stop", name);
                stops[stop.StopId] = new StopDto
                {
                    Id = stop.StopId,
                    Name = name,
                    NormalizedName = normalizedName == name ? string.Empty : normalizedName,
                    NormalizedTtsName = normalizedName,
                    Latitude = stop.StopLat,
                    Longitude = stop.StopLon
                };
            }

            if (entity.TripModifications is { } tripModifications)
            {
                modifications[entity.Id] = tripModifications;
            }

            if (entity.Shape is { } shape)
            {
                shapes[shape.ShapeId] = DecodePolyline(shape.EncodedPolyline);
            }
        }

        _stateWriter.VehiclePositions = positions.ToFrozenDictionary();
        _stateWriter.TripUpdatesByTrip = byTrip.ToFrozenDictionary();
        _stateWriter.TripUpdatesByRoute = byRoute.ToFrozenDictionary();
        _stateWriter.TripUpdatesByVehicleLabel = byLabel.ToFrozenDictionary();
        _stateWriter.TripUpdatesByVehicleId = byVehicleId.ToFrozenDictionary();
        _stateWriter.Stops = stops.ToFrozenDictionary();
        _stateWriter.TripModifications = modifications.ToFrozenDictionary();
        _stateWriter.Shapes = shapes.ToFrozenDictionary();
        _logger.LogDebug("Imported {vehicles} vehicle positions and {tripUpdates} trip updates", positions.Count, byTrip.Count);
    }

    private static MTVehiclePosition ToPosition(string entityId, TransitRealtime.VehiclePosition vehicle, string version)
    {
        var trip = vehicle.Trip ?? new TripDescriptor();
        var descriptor = vehicle.Vehicle ?? new VehicleDescriptor();
        return new MTVehiclePosition
        {
            TripId = trip.HasTripId ? trip.TripId : null,
            TripRouteId = trip.HasRouteId ? trip.RouteId : null,
            TripDirectionId = trip.HasDirectionId ? (int)trip.DirectionId : null,
            TripStartTime = trip.HasStartTime ? ParseTime(trip.StartTime) : null,
            TripStartDate = ParseDate(trip),
            VehicleId = long.TryParse(descriptor.Id, out var vehicleId) ? vehicleId : null,
            Label = descriptor.HasLabel ? descriptor.Label : null,
            LabelDisplay = new[] { descriptor.Label, descriptor.Id, entityId }.First(x => x.Length > 0),
            Latitude = vehicle.Position?.Latitude ?? 0,
            Longitude = vehicle.Position?.Longitude ?? 0,
            Bearing = vehicle.Position?.Bearing ?? 0,
            Speed = vehicle.Position?.Speed ?? 0,
            CurrentStopSequence = vehicle.HasCurrentStopSequence ? (int)vehicle.CurrentStopSequence : null,
            StopId = vehicle.HasStopId ? vehicle.StopId : null,
            CurrentStatus = vehicle.CurrentStatus.ToString(),
            CongestionLevel = vehicle.HasCongestionLevel ? vehicle.CongestionLevel.ToString() : string.Empty,
            OccupancyStatus = vehicle.HasOccupancyStatus ? vehicle.OccupancyStatus.ToString() : string.Empty,
            Timestamp = (long)vehicle.Timestamp,
            Version = version
        };
    }

    private static MTTripUpdate ToTripUpdate(TripUpdate update) => new()
    {
        Id = update.Trip.TripId,
        TripDirectionId = update.Trip.HasDirectionId ? (int)update.Trip.DirectionId : null,
        TripStartDate = ParseDate(update.Trip),
        ScheduleRelationship = update.Trip.ScheduleRelationship.ToString(),
        ModifiedTrip = update.Trip.ModifiedTrip,
        StopTimeUpdates = update.StopTimeUpdate.Select(x => new MTStopTimeUpdate
        {
            StopSequence = (int)x.StopSequence,
            ScheduleRelationship = x.ScheduleRelationship.ToString(),
            Arrival = ToEvent(x.Arrival),
            Departure = ToEvent(x.Departure)
        }).ToList()
    };

    private static MTStopTimeEvent ToEvent(TripUpdate.Types.StopTimeEvent? stopTimeEvent) => new()
    {
        Time = stopTimeEvent is { HasTime: true } ? stopTimeEvent.Time : null,
        Delay = stopTimeEvent is { HasDelay: true } ? stopTimeEvent.Delay : null
    };

    /// <summary>The trip's start_date (YYYYMMDD).</summary>
    private static DateOnly? ParseDate(TripDescriptor trip) =>
        DateOnly.TryParseExact(trip.StartDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;

    /// <summary>A start_time (HH:MM:SS, past 24:00:00 for trips after midnight of their service day).</summary>
    private static TimeSpan? ParseTime(string time) =>
        time.Split(':') is [var hours, var minutes, var seconds] && int.TryParse(hours, out var h) && int.TryParse(minutes, out var m) &&
        int.TryParse(seconds, out var s) ? new TimeSpan(h, m, s) : null;

    /// <summary>The points of an encoded polyline (Google's polyline algorithm, five decimals).</summary>
    private static ShapePoint[] DecodePolyline(string polyline)
    {
        var points = new List<ShapePoint>();
        int index = 0, latitude = 0, longitude = 0;
        while (index < polyline.Length)
        {
            latitude += Next();
            longitude += Next();
            points.Add(new ShapePoint(latitude / 1e5, longitude / 1e5));
        }

        return points.ToArray();

        int Next()
        {
            int result = 0, shift = 0, chunk;
            do
            {
                chunk = polyline[index++] - 63;
                result |= (chunk & 0x1f) << shift;
                shift += 5;
            } while (chunk >= 0x20);

            return (result & 1) != 0 ? ~(result >> 1) : result >> 1;
        }
    }
}
