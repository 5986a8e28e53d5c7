using Prireto.Common.Core;
using Prireto.Common.Core.Utils;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Services.Extensions;
using Prireto.Evnolia.Services.API.Services.Devices;

namespace Prireto.Evnolia.Services.API.Services.Builder;

/// <summary>
/// Static helpers for building stop monitoring lists from static, realtime and detour data.
/// </summary>
public static class StopMonitoringBuilder
{
    /// <summary>
    /// In GTFS-RT feeds aimed stop times are relative to the service day. The service date defaults
    /// to today in the configured timezone; when possible it is overridden by the trip start date,
    /// which keeps late-night trips that run past midnight on the correct date.
    /// </summary>
    public static DateTimeOffset ResolveServiceDate(VehiclePosition vehicle, TimeZoneInfo timeZone)
    {
        var currentDate = DateTimeHelper.GetCurrentDateTimeOffsetOnTimezone(timeZone);
        var serviceDate = new DateTimeOffset(currentDate.Year, currentDate.Month, currentDate.Day, 0, 0, 0, currentDate.Offset);

        if (vehicle.TripUpdate is { TripStartDate: not null } update)
        {
            // Aimed times are seconds after this midnight. Example: a trip started yesterday with
            // arrival 88200 s (24:30) lands at 00:30 today.
            serviceDate = new DateTimeOffset(
                update.TripStartDate.Value.ToDateTime(new TimeOnly(0, 0)),
                currentDate.Offset);
        }

        return serviceDate;
    }

    /// <summary>
    /// Completes the realtime tail with scheduled static stops up to the end of the trip. Detour
    /// stops injected via <paramref name="modifiedJourney"/> are always flagged as skipped.
    /// </summary>
    /// <param name="allowSeedFromCurrentStopSequence">
    /// When the stream contains neither scheduled nor detour stops, the tail is seeded from the
    /// vehicle's current stop. Callers whose realtime data is streamed incrementally must disable
    /// this, otherwise every partial update re-seeds from the vehicle.
    /// </param>
    public static void FillMissingStops(
        List<StopMonitoringDto> monitoring,
        VehiclePosition vehicle,
        IGtfsStaticStore staticStore,
        ModifiedJourney? modifiedJourney,
        DateTimeOffset serviceDate,
        bool allowSeedFromCurrentStopSequence = true)
    {
        // A missing trip, stop list or shape leaves the monitoring list untouched.
        if (!staticStore.TripsById.TryGetValue(vehicle.TripId, out var trip))
        {
            return;
        }

        if (!staticStore.StopInfoByTripPk.TryGetValue(trip.TripPk, out var scheduledStops))
        {
            return;
        }

        if (!staticStore.ShapesByTripPk.TryGetValue(trip.TripPk, out var shapes))
        {
            return;
        }

        // This is null without a modified journey. Only Detour-kind stops count, matched
        // case-insensitively.
        var modifiedStopIds = modifiedJourney?.Stops
            .Where(x => x.Kind == JourneyStopKind.Detour)
            .Select(x => x.Stop.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The vehicle's distance along the shape is computed once and reused for every stop's
        // remaining distance.
        var vehicleDistance = DistanceHelper.GetShapePointDistance(new ShapePoint(vehicle.Location.Latitude, vehicle.Location.Longitude), shapes);

        if (monitoring.Count == 0)
        {
            if (allowSeedFromCurrentStopSequence)
            {
                SeedFromCurrentStopSequence(monitoring, vehicle, staticStore, scheduledStops, modifiedStopIds, serviceDate, shapes, vehicleDistance);
            }
            return;
        }

        var firstRealtime = monitoring[0];
        // The tail starts at the scheduled stop with the first realtime sequence. Scheduled stops
        // before it are never added, and an unknown sequence adds nothing.
        var startIndex = Array.FindIndex(scheduledStops, x => x.StopSequence == firstRealtime.StopSequence);

        if (startIndex < 0)
        {
            return;
        }

        var existingSequences = new HashSet<int>(monitoring.Select(x => x.StopSequence));
        var additions = new List<StopMonitoringDto>();

        for (var i = startIndex; i < scheduledStops.Length; i++)
        {
            var stopInfo = scheduledStops[i];
            if (!staticStore.StopsByPk.TryGetValue(stopInfo.StopPk, out var stop))
            {
                continue;
            }

            // A false Add means realtime already covers this sequence, so the realtime entry wins.
            // It also drops repeated sequences in the static list.
            if (!existingSequences.Add(stopInfo.StopSequence))
            {
                continue;
            }

            var remainingDistance = staticStore.GetDistanceToStop(stop.Id, stopInfo.ShapeDistTravelled, shapes, vehicleDistance);
            var isDetour = modifiedStopIds is not null && modifiedStopIds.Contains(stop.Id);
            // Additions go to a separate list, so monitoring[^1] is always the last realtime
            // entry. Its route and trip fields are copied.
            additions.Add(CreateScheduledStop(monitoring[^1], stopInfo, stop, serviceDate, isDetour, remainingDistance));
        }

        monitoring.AddRange(additions);
        // Realtime entries can have gaps that the tail fills, so the list is sorted again by
        // sequence.
        SortByStopSequenceStable(monitoring);
    }

    /// <summary>
    /// Completes the monitoring list with replacement (detour) stops when the realtime stop times
    /// provider did not provide them.
    /// </summary>
    public static void AddReplacementStops(
        List<StopMonitoringDto> monitoring,
        VehiclePosition vehicle,
        IGtfsStaticStore staticStore,
        IGtfsRealtimeStateReader realtimeStore,
        ModifiedJourney? modifiedJourney)
    {
        if (monitoring.Count == 0)
        {
            return;
        }

        if (modifiedJourney is null)
        {
            return;
        }

        if (!staticStore.TripsById.TryGetValue(vehicle.TripId, out var trip))
        {
            return;
        }

        if (!staticStore.ShapesByTripPk.TryGetValue(trip.TripPk, out var shapes))
        {
            return;
        }

        // Only Replacement-kind stops are added here; a stop whose id is in neither store is
        // skipped.
        var replacementStops = modifiedJourney.Stops.Where(x => x.Kind == JourneyStopKind.Replacement).ToList();
        if (replacementStops.Count == 0)
        {
            return;
        }

        var vehicleDistance = DistanceHelper.GetShapePointDistance(new ShapePoint(vehicle.Location.Latitude, vehicle.Location.Longitude), shapes);

        var additions = new List<StopMonitoringDto>();

        foreach (var replacementStop in replacementStops)
        {
            if (!staticStore.StopsById.TryGetValue(replacementStop.Stop.Id, out var stop) && !realtimeStore.Stops.TryGetValue(replacementStop.Stop.Id, out stop))
            {
                continue;
            }

            var existingStop = monitoring.FirstOrDefault(x => string.Equals(x.StopId, replacementStop.Stop.Id, StringComparison.OrdinalIgnoreCase));
            // An entry already present with the same id, compared case-insensitively, is flagged
            // and given the journey's travel time instead of being duplicated.
            if (existingStop is not null)
            {
                existingStop.IsReplacement = true;
                existingStop.TravelTimeToStop = replacementStop.TravelTimeToStop;
                continue;
            }

            // A replacement stop has no scheduled shape distance, so null is passed.
            var remainingDistance = staticStore.GetDistanceToStop(stop.Id, null, shapes, vehicleDistance);
            additions.Add(CreateReplacementStop(monitoring[^1], stop, replacementStop, remainingDistance));
        }

        monitoring.AddRange(additions);
        SortByStopSequenceStable(monitoring);
    }

    /// <summary>
    /// Replacement stops receive the arrival time of their reference stop plus the travel time to
    /// the replacement stop, which is only known once every scheduled or realtime stop is present.
    /// A scheduled slot without realtime times receives the propagated detour delay instead.
    /// </summary>
    public static void RepairArrivalTimes(IList<StopMonitoringDto> monitoring, ModifiedJourney? modifiedJourney, TimeZoneInfo timeZone)
    {
        if (monitoring.Count == 0)
        {
            return;
        }

        StopMonitoringDto? lastAccurateStop = null;

        // The forward pass fills stops after the first stop that has a time. The anchor only
        // decides whether a stop is repaired. The new time is the stop's own aimed time plus
        // delay, and the repaired stop then anchors the next gap.
        foreach (var stop in monitoring)
        {
            if (stop.IsReplacement)
            {
                // A replacement uses its reference stop's time as it stands at this point in the
                // pass. A reference not yet timed leaves it unchanged.
                RepairReplacementArrivalTime(monitoring, stop, timeZone);
                continue;
            }

            if (stop.ExpectedArrivalDate is not null)
            {
                lastAccurateStop = stop;
                continue;
            }

            if (lastAccurateStop?.ExpectedArrivalDate is null)
            {
                continue;
            }

            RepairScheduledArrivalTime(modifiedJourney, timeZone, stop);
            lastAccurateStop = stop;
        }

        StopMonitoringDto? nextAccurateStop = null;

        // The backward pass covers stops before the first timed stop. With no timed stop at all,
        // both passes change nothing.
        for (var i = monitoring.Count - 1; i >= 0; i--)
        {
            var stop = monitoring[i];
            if (stop.IsReplacement)
            {
                continue;
            }

            if (stop.ExpectedArrivalDate is not null)
            {
                nextAccurateStop = stop;
                continue;
            }

            if (nextAccurateStop?.ExpectedArrivalDate is null)
            {
                continue;
            }

            RepairScheduledArrivalTime(modifiedJourney, timeZone, stop);
            nextAccurateStop = stop;
        }
    }

    /// <summary>
    /// Stops without an expected time fall back to a per-stop ETA store recorded by the consumer,
    /// as long as the entry is recent and not earlier than the previous stop beyond the tolerance.
    /// The fallback is per stop, so one inconsistent entry never overrides the rest of the journey.
    /// </summary>
    public static void ApplyLastKnownEtaFallback(IList<StopMonitoringDto> monitoring, TimeZoneInfo timeZone, IReadOnlyDictionary<(string TripId, string StopId), LastKnownStopEta> lastKnownEtaByTripAndStop)
    {
        if (monitoring.Count == 0 || lastKnownEtaByTripAndStop.Count == 0)
        {
            return;
        }

        DateTimeOffset? previousArrivalDate = null;

        foreach (var stop in monitoring)
        {
            if (stop.ExpectedArrivalDate.HasValue)
            {
                previousArrivalDate = stop.ExpectedArrivalDate;
                continue;
            }

            if (!lastKnownEtaByTripAndStop.TryGetValue((stop.TripId, stop.StopId), out var lastKnown))
            {
                continue;
            }

            if (lastKnown.Arrival is not { } arrivalDate)
            {
                continue;
            }

            // Entries observed more than MaxLastKnownEtaAge ago, 20 minutes, are skipped.
            if (DateTimeOffset.UtcNow - lastKnown.ObservedAtUtc > MaxLastKnownEtaAge)
            {
                continue;
            }

            // Example: previous 10:05:00 means 10:04:30 is accepted (within 60 s) and 10:03:59 is
            // rejected. A rejected stop does not move previousArrivalDate.
            if (previousArrivalDate is { } previousDate && arrivalDate < previousDate - MonotonicityTolerance)
            {
                continue;
            }

            stop.ExpectedArrivalDate = lastKnown.Arrival;
            stop.ExpectedDepartureDate = lastKnown.Departure ?? lastKnown.Arrival;
            stop.ArrivalMin = DateTimeHelper.GetCurrentMinuteDifferenceOnTimezone(stop.ExpectedArrivalDate, timeZone);
            // Times from the last known store are marked as not realtime.
            stop.IsRealtime = false;

            previousArrivalDate = stop.ExpectedArrivalDate;
        }
    }

    /// <summary>
    /// When a stop has no expected times from realtime data or a last known ETA, the scheduled
    /// stop times are used as expected times.
    /// </summary>
    public static void ApplyScheduledEtaFallback(IList<StopMonitoringDto> monitoring, TimeZoneInfo timeZone)
    {
        // Aimed times always exist, so after this every stop has an expected arrival; any fallback
        // run later finds nothing to fill.
        foreach (var stop in monitoring)
        {
            if (stop.ExpectedArrivalDate is not null)
            {
                continue;
            }

            stop.ExpectedArrivalDate = stop.AimedArrivalDate;
            stop.ExpectedDepartureDate = stop.AimedDepartureDate;
            stop.ArrivalMin = DateTimeHelper.GetCurrentMinuteDifferenceOnTimezone(stop.ExpectedArrivalDate, timeZone);
            stop.IsRealtime = false;
        }
    }


    /// <summary>
    /// Determines the IsPassed state for each stop based on the vehicle position and stop times.
    /// </summary>
    public static void CalculateHasPassed(IList<StopMonitoringDto> monitoring, VehiclePosition vehiclePosition, DateTimeOffset now, bool isFiltered)
    {
        foreach (var stop in monitoring)
        {
            stop.IsPassed = vehiclePosition.ShouldSkip(stop.StopSequence, stop.ExpectedArrivalDate, stop.ExpectedDepartureDate, now);
        }
    }

    /// <summary>
    /// A stop without realtime times on a modified journey is scheduled plus the propagated delay,
    /// so the delay cascades stop by stop instead of jumping to the end of the journey.
    /// </summary>
    private static void RepairScheduledArrivalTime(ModifiedJourney? modifiedJourney, TimeZoneInfo timeZone, StopMonitoringDto stop)
    {
        // A stop missing from the journey, or no journey at all, gets zero delay, so expected
        // equals aimed.
        var delaySeconds = modifiedJourney?.Stops.FirstOrDefault(x => x.Stop.Id == stop.StopId)?.PropagatedDelay ?? 0;
        stop.ExpectedArrivalDate = stop.AimedArrivalDate.AddSeconds(delaySeconds);
        stop.ExpectedDepartureDate = stop.AimedDepartureDate.AddSeconds(delaySeconds);
        stop.ArrivalMin = DateTimeHelper.GetCurrentMinuteDifferenceOnTimezone(stop.ExpectedArrivalDate, timeZone);
    }

    private static void RepairReplacementArrivalTime(IList<StopMonitoringDto> monitoring, StopMonitoringDto replacement, TimeZoneInfo timeZone)
    {
        if (replacement.ReferenceStopSequence is null)
        {
            return;
        }

        if (replacement.TravelTimeToStop is null)
        {
            return;
        }

        var referenceStop = monitoring.FirstOrDefault(x => x.StopSequence == replacement.ReferenceStopSequence.Value);
        if (referenceStop?.ExpectedArrivalDate is not { } referenceDate)
        {
            return;
        }

        // Example: reference 10:00:00 plus 120 s travel gives 10:02:00. Departure equals arrival,
        // with no dwell.
        replacement.ExpectedArrivalDate = referenceDate.AddSeconds(replacement.TravelTimeToStop.Value);
        replacement.ExpectedDepartureDate = replacement.ExpectedArrivalDate;
        replacement.ArrivalMin = DateTimeHelper.GetCurrentMinuteDifferenceOnTimezone(replacement.ExpectedArrivalDate.Value, timeZone);
    }

    /// <summary>
    /// Orders the stops by their stop sequence while keeping the relative order of stops that
    /// share the same stop sequence.
    /// </summary>
    private static void SortByStopSequenceStable(List<StopMonitoringDto> monitoring)
    {
        // OrderBy is a stable sort. It is materialized before Clear because it reads lazily from
        // this same list.
        var sorted = monitoring.OrderBy(x => x.StopSequence).ToList();
        monitoring.Clear();
        monitoring.AddRange(sorted);
    }

    private static void SeedFromCurrentStopSequence(
        List<StopMonitoringDto> monitoring,
        VehiclePosition vehicle,
        IGtfsStaticStore staticStore,
        StopInfo[] scheduledStops,
        HashSet<string>? modifiedStopIds,
        DateTimeOffset serviceDate,
        ShapePoint[] shapes,
        double vehicleDistance)
    {
        if (vehicle.CurrentStopSequence is null)
        {
            return;
        }

        // Seeding includes the vehicle's current stop itself; an unknown sequence seeds nothing.
        var startIndex = Array.FindIndex(scheduledStops, x => x.StopSequence == vehicle.CurrentStopSequence.Value);

        if (startIndex < 0)
        {
            return;
        }

        // No realtime entry exists to copy, so route and trip fields come from the vehicle.
        var template = CreateSeedTemplate(vehicle);
        var seeded = new List<StopMonitoringDto>();

        for (var i = startIndex; i < scheduledStops.Length; i++)
        {
            var stopInfo = scheduledStops[i];
            if (!staticStore.StopsByPk.TryGetValue(stopInfo.StopPk, out var stop))
            {
                continue;
            }

            var remainingDistance = staticStore.GetDistanceToStop(stop.Id, stopInfo.ShapeDistTravelled, shapes, vehicleDistance);
            var isDetour = modifiedStopIds is not null && modifiedStopIds.Contains(stop.Id);
            seeded.Add(CreateScheduledStop(template, stopInfo, stop, serviceDate, isDetour, remainingDistance));
        }

        monitoring.AddRange(seeded);
    }

    private static StopMonitoringDto CreateSeedTemplate(VehiclePosition vehicle)
    {
        var tripInfo = vehicle.TripInfo;
        var route = tripInfo.Route;
        var trip = tripInfo.Trip;

        var template = new StopMonitoringDto
        {
            TripId = trip.Id,
            VehicleLabel = vehicle.VehicleLabel,
            AgencyId = route.AgencyId,
            RouteId = route.Id,
            RouteShortName = route.ShortName,
            RouteLongName = route.NormalizedLongName,
            RouteColor = route.Color,
            RouteTextColor = route.TextColor,
            TripHeadsign = trip.NormalizedHeadsign,
            TripDirectionId = vehicle.TripUpdate?.TripDirectionId ?? 0
        };

        return template;
    }

    private static StopMonitoringDto CreateScheduledStop(StopMonitoringDto template, StopInfo stopInfo, StopDto stop, DateTimeOffset serviceDate, bool isDetour, double? remainingDistance)
    {
        var clone = template.CreateBaseClone();
        // Detour stops stay in the list, marked Skipped rather than removed.
        var relationship = isDetour ? "Skipped" : "Scheduled";

        clone.StopId = stop.Id;
        clone.StopSequence = stopInfo.StopSequence;
        clone.StopName = stop.ResolveStopName();
        clone.StopPlatformName = stop.GetPlatformName();
        clone.StopLatitude = stop.Latitude;
        clone.StopLongitude = stop.Longitude;
        clone.ShapeDistTravelled = stopInfo.ShapeDistTravelled;
        clone.IsDetour = isDetour;
        clone.AimedArrivalDate = serviceDate.AddSeconds(stopInfo.ArrivalSeconds);
        clone.AimedDepartureDate = serviceDate.AddSeconds(stopInfo.DepartureSeconds);
        clone.RemainingDistance = remainingDistance;
        clone.StopScheduleRelationship = relationship;

        return clone;
    }

    private static StopMonitoringDto CreateReplacementStop(StopMonitoringDto template, StopDto stop, JourneyStop journeyStop, double? remainingDistance)
    {
        var clone = template.CreateBaseClone();

        clone.StopId = stop.Id;
        clone.StopSequence = journeyStop.Stop.Sequence;
        clone.StopName = stop.ResolveStopName();
        clone.StopPlatformName = stop.GetPlatformName();
        clone.StopLatitude = stop.Latitude;
        clone.StopLongitude = stop.Longitude;
        clone.IsReplacement = true;
        clone.IsRealtime = true;
        clone.TravelTimeToStop = journeyStop.TravelTimeToStop;
        clone.ReferenceStopSequence = journeyStop.ReferenceStopSequence;
        clone.RemainingDistance = remainingDistance;
        clone.StopScheduleRelationship = "Replacement";

        return clone;
    }

    /// <summary>
    /// How far a last known ETA may lie before the arrival of the previous stop; entries that
    /// deviate further are not applied.
    /// </summary>
    public static readonly TimeSpan MonotonicityTolerance = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The last known ETA store is a per trip and stop map. Entries older than this window are
    /// ignored.
    /// </summary>
    public static readonly TimeSpan MaxLastKnownEtaAge = TimeSpan.FromMinutes(20);
}
