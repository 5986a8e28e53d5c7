/*
 * Builds the API list of vehicle positions from the current realtime state, one entry per vehicle,
 * enriched with static trip, route, agency and time zone data. For each vehicle it finds trip info
 * through the trip id, or falls back to picking among the route's trips with ResolveRouteTripInfo.
 * It then looks for a trip update keyed by vehicle id and trip, then by label and trip, then by
 * trip alone, then by route and trip. Route and trip ids come from the static match when one is
 * found and otherwise from the vehicle feed. A vehicle's timestamp is reported in its agency's
 * local time.
 */
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Domain.API;

namespace Prireto.Evnolia.Services.API.Services.Builder;

public static class VehiclePositionBuilder
{
    public static List<VehiclePosition> Build(
        IGtfsRealtimeStateReader realtime,
        IGtfsStaticStore staticStore)
    {
        var positions = realtime.VehiclePositions;
        var updatesByTrip = realtime.TripUpdatesByTrip;
        var updatesByRoute = realtime.TripUpdatesByRoute;
        var updatesByVehicleLabel = realtime.TripUpdatesByVehicleLabel;
        var updatesByVehicleId = realtime.TripUpdatesByVehicleId;

        var tripsByPk = staticStore.TripInfoByTripPk;
        var tripsByRouteId = staticStore.TripInfoByRouteId;
        var agenciesById = staticStore.AgenciesById;
        var tzByAgency = staticStore.TimeZoneInfoByAgencyId;

        var result = new List<VehiclePosition>(positions.Count);

        // Only the values are read; the dictionary keys play no part in matching.
        foreach (var p in positions.Values)
        {
            string? tripId = p.TripId;
            string? routeId = p.TripRouteId;
            string? label = p.Label;
            bool hasTripId = !string.IsNullOrWhiteSpace(tripId);
            bool hasRouteId = !string.IsNullOrWhiteSpace(routeId);
            bool hasLabel = !string.IsNullOrWhiteSpace(label);

            TripDto? tripDto = null;
            if (hasTripId)
                staticStore.TripsById.TryGetValue(tripId ?? string.Empty, out tripDto);

            // Trip info needs two hops, from trip id to trip record to the trip-key table, and
            // either miss leaves it null.
            TripInfo? tripInfo = null;
            if (tripDto is not null)
                tripsByPk.TryGetValue(tripDto.TripPk, out tripInfo);

            // The route fallback runs only when the trip-id path found nothing and the vehicle
            // reports a route with known trips.
            TripInfo? tripInfoFromRoute = null;
            if (tripInfo is null && hasRouteId
                                 && tripsByRouteId.TryGetValue(routeId!, out var candidates))
                tripInfoFromRoute = ResolveRouteTripInfo(candidates, p, staticStore);

            tripInfo ??= tripInfoFromRoute;

            // Lookups go from most to least specific, and the first hit wins. For example, a
            // vehicle with id 7 on trip T uses the update keyed (7, T) even if a trip-only update
            // for T also exists.
            MTTripUpdate? tripUpdate = null;
            if (p.VehicleId.HasValue && hasTripId)
                updatesByVehicleId.TryGetValue((p.VehicleId.Value, tripId!), out tripUpdate);

            if (tripUpdate is null && hasLabel && hasTripId)
                updatesByVehicleLabel.TryGetValue((label!, tripId!), out tripUpdate);

            if (tripUpdate is null && hasTripId)
                updatesByTrip.TryGetValue(tripId!, out tripUpdate);

            // Every lookup needs a trip id, so a vehicle without one never gets a trip update,
            // even when its route is known.
            if (tripUpdate is null && hasRouteId && hasTripId)
                updatesByRoute.TryGetValue((routeId!, tripId!), out tripUpdate);

            // The agency is taken only from the matched trip's route, so with no trip info both
            // the agency and the local time stay null.
            var agencyId = tripInfo?.Route.AgencyId;
            AgencyDto? agency = null;
            if (!string.IsNullOrEmpty(agencyId))
                agenciesById.TryGetValue(agencyId, out agency);

            var effectiveRouteId = tripInfo?.Route.Id ?? p.TripRouteId;
            var effectiveTripId = tripInfo?.Trip.Id ?? p.TripId;
            var effectiveRouteType = tripInfo?.Route.Type;

            // The feed timestamp is read as Unix seconds in UTC.
            var vehicleTime = DateTimeOffset.FromUnixTimeSeconds(p.Timestamp);
            // Active needs both a trip id and a fix no older than five minutes. A fix 4 minutes
            // old is active, and one 6 minutes old is not. A timestamp in the future gives a
            // negative age and also counts as active.
            var isActive = !string.IsNullOrWhiteSpace(effectiveTripId) &&
                           DateTimeOffset.UtcNow - vehicleTime <= TimeSpan.FromMinutes(5);

            var tz = agency is null ? null : tzByAgency.GetValueOrDefault(agency.Id);
            // ConvertTime keeps the instant and shifts it to the agency zone, and the DateTime
            // taken below drops the offset, leaving a local wall-clock time.
            DateTimeOffset? localTimestamp = tz is not null
                ? TimeZoneInfo.ConvertTime(vehicleTime, tz)
                : null;

            var dto = new VehiclePosition
            {
                AgencyId = agencyId,
                RouteId = effectiveRouteId,
                TripId = effectiveTripId,
                StopId = p.StopId,
                Timestamp = localTimestamp?.DateTime,
                IsActive = isActive,
                VehicleLabel = p.LabelDisplay,
                RouteType = effectiveRouteType,
                CurrentStopSequence = p.CurrentStopSequence,
                OccupancyStatus = p.OccupancyStatus.ToString(),
                CongestionLevel = p.CongestionLevel.ToString(),
                CurrentStatus = p.CurrentStatus.ToString(),
                Version = p.Version,
                TripStartDate = p.TripStartDate,
                Location = new Location
                {
                    Latitude = p.Latitude,
                    Longitude = p.Longitude,
                    Bearing = p.Bearing,
                    Speed = p.Speed
                },
                TripInfo = tripInfo,
                TripUpdate = tripUpdate
            };

            result.Add(dto);
        }

        return result;
    }

    /// <summary>
    /// Picks one trip among a route's candidates by active service date, direction and start time.
    /// </summary>
    private static TripInfo ResolveRouteTripInfo(
        TripInfo[] candidates,
        MTVehiclePosition vehicle,
        IGtfsStaticStore staticStore)
    {
        // A single candidate is returned without any checks.
        if (candidates.Length == 1)
            return candidates[0];

        var pool = candidates;

        // The service-date filter only narrows the pool when at least one candidate runs on the
        // start date; otherwise every candidate stays in play.
        if (vehicle.TripStartDate is { } startDate)
        {
            var serviceMatched = Array.FindAll(candidates, c =>
                staticStore.IsServiceActiveOnDate(c.Trip.ServiceId, startDate));

            if (serviceMatched.Length > 0)
                pool = serviceMatched;
        }

        // The numeric direction is turned into a string because the static trip stores its
        // direction as text.
        var directionStr = vehicle.TripDirectionId is { } d ? d.ToString() : null;
        var startTime = vehicle.TripStartTime;

        TripInfo? best = null;
        var bestScore = -1;

        // Each candidate scores 0 to 2, one point each for direction and start time. The strict
        // comparison keeps the earliest candidate on ties. With A (direction 1, 08:00) and B
        // (direction 1, 08:15) and a vehicle on direction 1 starting 08:15, A scores 1 and B
        // scores 2, so B wins.
        foreach (var candidate in pool)
        {
            var score = 0;

            if (directionStr is not null && candidate.Trip.Direction == directionStr)
                score++;

            if (startTime is { } t && candidate.FirstDepartureTime == t)
                score++;

            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        // The first candidate in the pool scores at least 0, which beats the starting -1, so best
        // is set whenever the pool has any entries.
        return best ?? pool[0];
    }
}
