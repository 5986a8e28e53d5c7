/*
 * Turns a vehicle's realtime position and its stop time updates into one stop-monitoring record
 * per stop, joining trip, route, shape and first and last stop data from the static store.
 * ToStopMonitoring resolves the trip's endpoints and shape. For each update it then works out the
 * expected times, the remaining distance, whether the stop is skipped or detoured, and whether the
 * vehicle has passed it. The pass test is ShouldSkip, which checks the stop sequence first, then
 * the vehicle's stopped state, then a five-minute time margin.
 */
using Prireto.Common.Core;
using Prireto.Common.Core.Utils;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Prireto.Integration.GTFS.Domain;
using Prireto.Evnolia.Services.API.Domain;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class VehiclePositionExtensions
{
    public static List<StopMonitoringDto> ToStopMonitoring(this VehiclePosition vehiclePosition,
        IGtfsStaticStore staticStore,
        IList<StopTimeUpdateInfo> stopTimeUpdateInfo,
        ModifiedJourney? modifiedJourney,
        DateTimeOffset serviceDate,
        TimeZoneInfo timeZone)
    {
        var tripInfo = vehiclePosition.TripInfo;
        var route = tripInfo.Route;
        var trip = tripInfo.Trip;
        var tripUpdate = vehiclePosition.TripUpdate;

        // Returns an empty list rather than partial records when either endpoint stop or the trip
        // shape is missing from the static store. Otherwise the list holds one entry per stop time
        // update, in input order.
        if (!staticStore.StopsByPk.TryGetValue(tripInfo.FirstStopPk, out var firstStop)) return [];
        if (!staticStore.StopsByPk.TryGetValue(tripInfo.LastStopPk, out var lastStop)) return [];
        if (!staticStore.ShapesByTripPk.TryGetValue(trip.TripPk, out var shape)) return [];

        var list = new List<StopMonitoringDto>(stopTimeUpdateInfo.Count);
        // Computed once from the vehicle's coordinates and the trip shape, then passed to
        // GetDistanceToStop for every stop, so all remaining distances share one vehicle
        // reference.
        var vehicleDistance = DistanceHelper.GetShapePointDistance(
            new ShapePoint(vehiclePosition.Location.Latitude, vehiclePosition.Location.Longitude), shape);

        // Stop ids of Actual-kind stops in the modified journey mark a stop as skipped below. With
        // no modified journey this list is empty, and only the relationship string decides.
        var actualStops = modifiedJourney?.Stops
            .Where(x => x.Kind == JourneyStopKind.Actual)
            .ToList() ?? [];


        // Read once so every record gets the same RecordedAt and each pass test uses the same
        // reference time.
        var nowLocal = DateTimeHelper.GetCurrentDateTimeOffsetOnTimezone(timeZone);

        foreach (var stu in stopTimeUpdateInfo)
        {
            var expectedArrival = stu.GetFinalExpectedArrivalTime(timeZone, serviceDate);
            var expectedDeparture = stu.GetFinalExpectedDepartureTime(timeZone, serviceDate);
            var distanceRemaining = staticStore.GetDistanceToStop(
                stu.StopId,
                stu.ShapeDistTravelled,
                shape,
                vehicleDistance
            );

            // Case-insensitive match against the Skipped enum name. The same flag forces the
            // record's relationship to Skipped and sets IsDetour.
            var stopIsSkipped = stu.StopScheduleRelationship
                .Equals(ScheduleRelationship.Skipped.ToString(), StringComparison.OrdinalIgnoreCase)
                                || actualStops.Any(x => x.Stop.Id == stu.StopId);

            // A skipped stop counts as passed without consulting the vehicle's sequence, status or
            // times.
            var isPassed = stopIsSkipped
                           || vehiclePosition.ShouldSkip(
                               stopSequence: stu.StopSequence,
                               expectedArrival: expectedArrival,
                               expectedDeparture: expectedDeparture,
                               now: nowLocal);

            // Aimed dates add the stop's second offsets to serviceDate; for example, 30600 seconds
            // gives 08:30 past serviceDate. ExpectedArrivalDate falls back to the expected
            // departure when no arrival exists, while ArrivalMin stays null in that case. A
            // missing trip update or stop sequence defaults the direction and current sequence to
            // 0.
            list.Add(new StopMonitoringDto
            {
                StopId = stu.StopId,
                StopSequence = stu.StopSequence,
                StopName = stu.StopName,
                StopPlatformCode = stu.StopPlatformCode,
                StopPlatformName = stu.StopPlatformName,
                TtsStopName = stu.TtsStopName,
                StopLongitude = stu.StopLongitude,
                StopLatitude = stu.StopLatitude,
                StopScheduleRelationship = stopIsSkipped ? ScheduleRelationship.Skipped.ToString() : stu.StopScheduleRelationship,

                RouteId = route.Id,
                RouteShortName = route.ShortName,
                RouteLongName = tripInfo.Route.NormalizedLongName,
                RouteDescription = route.Description,
                RouteShortcut = route.Shortcut,
                RouteType = route.Type,
                RouteColor = route.Color,
                RouteTextColor = route.TextColor,

                TripId = trip.Id,
                TripScheduleRelationship = tripUpdate?.ScheduleRelationship.ToString() ?? string.Empty,
                TripHeadsign = tripInfo.Trip.NormalizedHeadsign,
                TripDirectionId = tripUpdate?.TripDirectionId ?? 0,

                AimedArrivalDate = serviceDate.AddSeconds(stu.AimedArrivalSeconds),
                AimedDepartureDate = serviceDate.AddSeconds(stu.AimedDepartureSeconds),
                ExpectedArrivalDate = expectedArrival ?? expectedDeparture,
                ExpectedDepartureDate = expectedDeparture,

                OriginStopId = firstStop.Id,
                OriginStopName = firstStop.ResolveStopName(),
                OriginDepartureDate = serviceDate.AddSeconds(tripInfo.FirstDepartureSeconds),
                DestinationStopId = lastStop.Id,
                DestinationStopName = lastStop.ResolveStopName(),
                DestinationArrivalDate = serviceDate.AddSeconds(tripInfo.LastArrivalSeconds),

                PositionLongitude = vehiclePosition.Location.Longitude,
                PositionLatitude = vehiclePosition.Location.Latitude,
                PositionBearing = vehiclePosition.Location.Bearing,
                PositionSpeed = vehiclePosition.Location.Speed,

                AgencyId = tripInfo.Route.AgencyId,
                DirectionId = vehiclePosition.TripUpdate?.TripDirectionId ?? 0,

                BlockId = trip.BlockId,
                ShapeId = trip.ShapeId,
                VehicleLabel = vehiclePosition.VehicleLabel,

                JourneyId = stu.JourneyId,
                CongestionLevel = vehiclePosition.CongestionLevel,
                OccupancyStatus = vehiclePosition.OccupancyStatus,
                CurrentStopSequence = vehiclePosition.CurrentStopSequence ?? 0,
                CurrentStatus = vehiclePosition.CurrentStatus,
                ArrivalDelay = stu.ArrivalDelay,
                DepartureDelay = stu.DepartureDelay,
                ShapeDistTravelled = stu.ShapeDistTravelled,
                RecordedAt = nowLocal,

                BikesAllowed = trip.BikesAllowed,
                WheelchairBoarding = stu.WheelchairBoarding,
                Version = vehiclePosition.Version,
                ArrivalMin = expectedArrival.HasValue
                    ? DateTimeHelper.GetCurrentMinuteDifferenceOnTimezone(expectedArrival.Value, timeZone)
                    : null,

                IsDetour = stopIsSkipped,
                AimedArrivalSeconds = stu.AimedArrivalSeconds,
                RemainingDistance = distanceRemaining,

                IsPassed = isPassed
            });
        }

        return list;
    }

    /// <summary>
    /// The checks run in a fixed order. A stop behind the vehicle's current sequence is passed even
    /// while the vehicle is stopped. A vehicle reported as StoppedAt, in any case, is never judged
    /// by time. Only after both checks does the time margin apply.
    /// </summary>
    public static bool ShouldSkip(
        this VehiclePosition vehicle,
        int stopSequence,
        DateTimeOffset? expectedArrival,
        DateTimeOffset? expectedDeparture,
        DateTimeOffset now)
    {
        // A null current sequence becomes 0, which disables the sequence check.
        if (ShouldSkipBySequence(vehicle.CurrentStopSequence ?? 0, stopSequence))
            return true;

        if (vehicle.CurrentStatus.Equals("StoppedAt", StringComparison.OrdinalIgnoreCase))
            return false;

        if (ShouldSkipByTime(expectedArrival, expectedDeparture, now))
            return true;
        return false;
    }

    private static bool ShouldSkipBySequence(int currentStopSequence, int stopSequence)
    {
        // For example, with current sequence 5, stops 1 to 4 are passed, while stop 5 and later
        // are not.
        return currentStopSequence > 0 && stopSequence < currentStopSequence;
    }

    private static bool ShouldSkipByTime(
        DateTimeOffset? expectedArrival,
        DateTimeOffset? expectedDeparture,
        DateTimeOffset now)
    {
        // Departure is preferred over arrival, and with neither known the stop is not passed by
        // time. For example, at 10:00 the cutoff is 09:55: a departure of 09:54 counts as passed,
        // while 09:56 does not.
        var t = expectedDeparture ?? expectedArrival;

        return t.HasValue && t.Value < now - TimeSpan.FromMinutes(5);
    }

    private static bool ShouldSkipByDistance(double? distanceToStop)
    {
        return distanceToStop.HasValue && distanceToStop.Value < -0.1;
    }
}
