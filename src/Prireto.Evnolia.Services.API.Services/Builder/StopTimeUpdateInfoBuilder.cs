/*
 * Joins one realtime trip update with static GTFS data to produce one StopTimeUpdateInfo per stop
 * update that can be matched. Build looks up the trip's scheduled stops by trip key. For each
 * realtime stop update it finds the scheduled stop with the same stop sequence and fetches that
 * stop's record by its key. It then copies the realtime times and delays alongside the scheduled
 * times, distance and stop details. Updates with no matching sequence or stop record are dropped,
 * so the result can be shorter than the update list. A trip with no scheduled stops yields an
 * empty array.
 */
using System.Collections.Frozen;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Prireto.Integration.GTFS.Domain;

namespace Prireto.Evnolia.Services.API.Services.Builder;

public static class StopTimeUpdateInfoBuilder
{
    public static StopTimeUpdateInfo[] Build(
        TripInfo tripInfo,
        MTTripUpdate tripUpdate,
        IGtfsStaticStore staticStore)
    {
        var stopsByPk = staticStore.StopsByPk;
        var stopsById = staticStore.StopsById;
        var stopInfoByTripPk = staticStore.StopInfoByTripPk;

        // The scheduled stops are keyed by trip primary key, not by trip id, so the lookup uses
        // the resolved trip's key.
        if (!stopInfoByTripPk.TryGetValue(tripInfo.Trip.TripPk, out var tripStops))
            return [];

        var updates = tripUpdate.StopTimeUpdates;
        // The capacity is an upper bound, because unmatched updates are skipped below.
        var results = new List<StopTimeUpdateInfo>(updates.Count);

        foreach (var stopUpdate in updates)
        {
            StopInfo? matchedStop = null;
            // A linear scan per update in which the first stop with an equal sequence wins, so the
            // cost grows with updates times scheduled stops.
            foreach (var s in tripStops)
            {
                if (s.StopSequence == stopUpdate.StopSequence)
                {
                    matchedStop = s;
                    break;
                }
            }

            if (matchedStop is null) continue;

            // A scheduled stop whose key is missing from the stop table is skipped rather than
            // emitted with blank stop details.
            if (!stopsByPk.TryGetValue(matchedStop.Value.StopPk, out var stop)) continue;

            // The Expected fields and delays come from the realtime update, while the Aimed
            // seconds and the shape distance come from the static schedule for the matched stop.
            var updateInfo = new StopTimeUpdateInfo
            {
                TripId = tripInfo.Trip.Id,
                TripPk = tripInfo.Trip.TripPk,
                StopId = stop.Id,
                JourneyId = tripUpdate.Id,
                StopScheduleRelationship = stopUpdate.ScheduleRelationship,

                ExpectedArrivalTime = stopUpdate.Arrival.Time,
                ArrivalDelay = stopUpdate.Arrival.Delay,

                ExpectedDepartureTime = stopUpdate.Departure.Time,
                DepartureDelay = stopUpdate.Departure.Delay,

                StopSequence = matchedStop.Value.StopSequence,
                AimedArrivalSeconds = matchedStop.Value.ArrivalSeconds,
                AimedDepartureSeconds = matchedStop.Value.DepartureSeconds,
                ShapeDistTravelled = matchedStop.Value.ShapeDistTravelled,

                StopName = stop.ResolveStopName(),
                TtsStopName = stop.NormalizedTtsName,
                StopLongitude = stop.Longitude,
                StopLatitude = stop.Latitude,
                WheelchairBoarding = stop.WheelchairBoarding,
                StopPlatformCode = stop.PlatformCode,
                StopPlatformName = stop.GetPlatformName(),
            };

            results.Add(updateInfo);
        }

        return results.ToArray();
    }
}
