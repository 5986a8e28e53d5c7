/*
 * Keeps in-memory snapshots of realtime vehicle positions, per-vehicle stop time updates, last
 * known stop ETAs and service alerts, and answers stop monitoring, shape and connection queries
 * from them. Refresh builds positions from the realtime reader and static store and reverts
 * implausible jumps. It then publishes frozen dictionaries keyed by vehicle label and by (trip pk,
 * stop sequence), refreshes modified journeys and rebuilds the last known ETAs. Each snapshot
 * field is replaced as a whole instance and never mutated after publishing. RefreshAlerts reads
 * VehiclePositions, so it reflects the most recent Refresh, and the query methods combine the
 * snapshots with the static store at call time.
 */
using System.Collections.Frozen;
using Prireto.Common.Core;
using Prireto.Common.Core.Extensions;
using Prireto.Common.Core.Utils;
using Prireto.Common.DataAccess.Domain;
using Prireto.Integration.GTFS.Converters;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Domain.API;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.Builder;
using Prireto.Evnolia.Services.API.Services.Extensions;
using Microsoft.Extensions.Logging;
using Prireto.Evnolia.Services.API.Services.Devices;

namespace Prireto.Evnolia.Services.API.Services;

/// <summary>
/// Until the first Refresh every snapshot is empty, so the query methods return empty lists or null
/// rather than failing.
/// </summary>
public class GtfsApiStore : IGtfsApiStore
{
    private IGtfsRealtimeStateReader _realtime;
    private IGtfsStaticStore _staticStore;
    private IModifiedJourneyStore _modifiedJourneyStore;

    #region Gtfs Data Store

    /// <summary>
    /// All built vehicles, active or not, keyed by label; Refresh also reads this as the previous
    /// snapshot for the plausibility guard before replacing it.
    /// </summary>
    private volatile FrozenDictionary<string, VehiclePosition> _vehiclePositionsByLabel;
    private volatile FrozenDictionary<string, VehiclePosition> _activeVehiclePositionsByLabel;
    /// <summary>
    /// Stop time update rows per vehicle label, present only for vehicles that had both a trip
    /// update and trip info in the last Refresh.
    /// </summary>
    private volatile FrozenDictionary<string, StopTimeUpdateInfo[]> _stopTimeUpdateInfo;
    /// <summary>
    /// Same rows keyed by trip pk and stop sequence, used by BuildConnectionRoute to attach
    /// realtime delays to scheduled departures.
    /// </summary>
    private volatile FrozenDictionary<(long TripPk, int StopSequence), StopTimeUpdateInfo> _stopTimeUpdateInfoByTripAndSequence;
    /// <summary>
    /// Remembered ETAs and passed flags per trip and stop, carried across refreshes so a stop keeps
    /// an ETA and stays passed once seen passed.
    /// </summary>
    private volatile FrozenDictionary<(string TripId, string StopId), LastKnownStopEta> _lastKnownStopEtaByTripAndStop;
    /// <summary>
    /// Service date per trip id from the last ETA rebuild, reused so a trip keeps the same service
    /// date between refreshes.
    /// </summary>
    private volatile FrozenDictionary<string, DateTimeOffset> _serviceDateByTripId;
    /// <summary>
    /// Speeds above this (60 m/s is 216 km/h) between two reports of one vehicle are treated as
    /// position glitches.
    /// </summary>
    private const double MaxPlausibleSpeedMetersPerSecond = 60.0;
    /// <summary>
    /// Label-ordered list behind VehiclePositions; the dictionaries above hold the same objects.
    /// </summary>
    private IReadOnlyList<VehiclePosition> _vehiclePositionsList;
    private IReadOnlyList<ServiceAlert> _serviceAlerts;
    private readonly ILogger _logger;

    public GtfsApiStore(
        IGtfsRealtimeStateReader realtime,
        IGtfsStaticStore staticStore,
        IModifiedJourneyStore modifiedJourneyStore,
        ILoggerFactory loggerFactory)
    {
        // Every snapshot starts as an empty instance so readers never see null before the first
        // Refresh.
        _realtime = realtime;
        _staticStore = staticStore;
        _modifiedJourneyStore = modifiedJourneyStore;
        _vehiclePositionsByLabel = FrozenDictionary<string, VehiclePosition>.Empty;
        _activeVehiclePositionsByLabel = FrozenDictionary<string, VehiclePosition>.Empty;
        _stopTimeUpdateInfo = FrozenDictionary<string, StopTimeUpdateInfo[]>.Empty;
        _stopTimeUpdateInfoByTripAndSequence =
            FrozenDictionary<(long TripPk, int StopSequence), StopTimeUpdateInfo>.Empty;
        _lastKnownStopEtaByTripAndStop = FrozenDictionary<(string TripId, string StopId), LastKnownStopEta>.Empty;
        _serviceDateByTripId = FrozenDictionary<string, DateTimeOffset>.Empty;
        _vehiclePositionsList = Array.Empty<VehiclePosition>();
        _serviceAlerts = Array.Empty<ServiceAlert>();
        _logger = loggerFactory.CreateLogger<GtfsApiStore>();
    }

    /// <summary>
    /// Volatile.Read pairs with the Volatile.Write calls in Refresh so a reader gets a fully built
    /// list, not a partly filled one.
    /// </summary>
    public IReadOnlyList<VehiclePosition> VehiclePositions => Volatile.Read(ref _vehiclePositionsList);

    public IReadOnlyList<ServiceAlert> ServiceAlerts => Volatile.Read(ref _serviceAlerts);

    public FrozenDictionary<string, VehiclePosition> ActiveVehiclePositions =>
        Volatile.Read(ref _activeVehiclePositionsByLabel);
    #endregion

    /// <summary>
    /// The order of steps matters: the guard must run before the by-label snapshot is overwritten,
    /// and the stop time snapshots and modified journeys must be current before
    /// RefreshLastKnownStopEtas, which reads both through TryBuildRepairedMonitoring.
    /// </summary>
    public void Refresh()
    {
        var vehiclePositions = VehiclePositionBuilder.Build(_realtime, _staticStore);

        // Mutates the freshly built positions in place, comparing them with the snapshot from the
        // previous Refresh, before anything is published.
        ApplyPositionPlausibilityGuard(vehiclePositions, _vehiclePositionsByLabel);

        // Sorted with OrderByNumberFirst on the label for the public list; the keyed snapshots
        // below are unordered.
        var vehicles = vehiclePositions.OrderByNumberFirst(x => x.VehicleLabel).ToList();
        Volatile.Write(ref _vehiclePositionsList, vehicles);

        // The keyed conversion adds each label once, so two positions with the same label in one
        // build make this throw.
        Volatile.Write(ref _vehiclePositionsByLabel, vehiclePositions.ToFrozenDictionary(vp => vp.VehicleLabel));
        Volatile.Write(ref _activeVehiclePositionsByLabel, vehiclePositions.Where(x => x.IsActive).ToFrozenDictionary(x => x.VehicleLabel));

        var stopTimesByVehicle = new Dictionary<string, StopTimeUpdateInfo[]>();
        var tripUpdateByTripAndSequence = new Dictionary<(long TripPk, int StopSequence), StopTimeUpdateInfo>();
        // Case-insensitive set of trip ids that still have a live trip update;
        // RefreshLastKnownStopEtas keeps remembered ETAs for these trips regardless of age.
        var activeTripIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var vehiclePosition in vehiclePositions)
        {
            var tripUpdate = vehiclePosition.TripUpdate;
            var tripInfo = vehiclePosition.TripInfo;

            // Vehicles lacking either part get no stop time entry, which later makes
            // TryBuildRepairedMonitoring return false for them.
            if (tripUpdate is not null && tripInfo is not null)
            {
                var stopTimeUpdateInfos = StopTimeUpdateInfoBuilder.Build(tripInfo, tripUpdate, _staticStore);
                stopTimesByVehicle[vehiclePosition.VehicleLabel] = stopTimeUpdateInfos;
                activeTripIds.Add(tripInfo.Trip.Id);

                foreach (var stopInfo in stopTimeUpdateInfos)
                {
                    // Rows without a trip id are left out of the trip and sequence index; if two
                    // vehicles yield the same (trip pk, sequence), the later vehicle in the list
                    // wins.
                    if (string.IsNullOrWhiteSpace(stopInfo.TripId))
                        continue;

                    tripUpdateByTripAndSequence[(stopInfo.TripPk, stopInfo.StopSequence)] = stopInfo;
                }
            }
        }

        Volatile.Write(ref _stopTimeUpdateInfo, stopTimesByVehicle.ToFrozenDictionary());
        Volatile.Write(ref _stopTimeUpdateInfoByTripAndSequence,
            tripUpdateByTripAndSequence.ToFrozenDictionary());

        // Refreshed here, after the stop time snapshots, because the monitoring rebuilt in the
        // next step looks up modified journeys by trip id.
        _modifiedJourneyStore.Refresh();

        RefreshLastKnownStopEtas(vehiclePositions, activeTripIds);
    }

    /// <summary>
    /// Produces one ServiceAlert per vehicle and per matching active feed alert, copying the
    /// vehicle's agency, route, trip and stop ids, so one feed alert can appear once for each
    /// affected vehicle.
    /// </summary>
    public void RefreshAlerts()
    {
        var alerts = new List<ServiceAlert>();
        var entitySelectors = new HashSet<MTEntitySelector>();
        foreach (var vehiclePosition in VehiclePositions)
        {
            // The set is reused across vehicles and cleared each time; being a set, a selector
            // indexed under several of the vehicle's keys is still evaluated only once per
            // vehicle.
            entitySelectors.Clear();
            CollectEntitySelectors(vehiclePosition, entitySelectors);

            foreach (var entitySelector in entitySelectors)
            {
                if (!entitySelector.Matches(vehiclePosition))
                    continue;

                // The agency time zone table is passed so the alert's active window can be
                // evaluated, with its start and end returned through the out values.
                if (!entitySelector.Alert.IsActive(vehiclePosition, _staticStore.TimeZoneInfoByAgencyId, out var alertStart, out var alertEnd))
                    continue;

                var alert = new ServiceAlert
                {
                    AgencyId = vehiclePosition.AgencyId,
                    RouteId = vehiclePosition.RouteId,
                    RouteType = vehiclePosition.TripInfo?.Route.Type,
                    TripId = vehiclePosition.TripId,
                    StopId = vehiclePosition.StopId,
                    Start = alertStart,
                    End = alertEnd,
                    Cause = entitySelector.Alert.Cause.ToString(),
                    Effect = entitySelector.Alert.Effect.ToString(),
                    HeaderText = entitySelector.Alert.HeaderText,
                    DescriptionText = entitySelector.Alert.DescriptionText
                };

                alerts.Add(alert);
            }
        }

        // Published sorted by alert start time.
        Volatile.Write(ref _serviceAlerts, alerts.OrderBy(x => x.Start).ToList());
    }

    /// <summary>
    /// Looks up the vehicle, applies an optional case-insensitive agency filter (blank means no
    /// filter) and requires the agency's time zone. It then rebuilds the repaired monitoring list
    /// and fills missing ETAs from remembered values and then from the schedule, in that order.
    /// Finally it marks passed stops against the current time in that zone. Any failed step yields
    /// an empty list; with isFiltered false, passed stops are returned too.
    /// </summary>
    public IList<StopMonitoringDto> GetStopMonitoring(string vehicleLabel, string? agencyId = null,
        bool isFiltered = true)
    {
        if (!_vehiclePositionsByLabel.TryGetValue(vehicleLabel, out var vehiclePosition))
        {
            return new List<StopMonitoringDto>();
        }

        if (!string.IsNullOrWhiteSpace(agencyId) &&
            !agencyId.Equals(vehiclePosition.AgencyId, StringComparison.OrdinalIgnoreCase))
        {
            return new List<StopMonitoringDto>();
        }

        if (string.IsNullOrWhiteSpace(vehiclePosition.AgencyId) ||
            !_staticStore.TimeZoneInfoByAgencyId.TryGetValue(vehiclePosition.AgencyId, out var timeZone))
        {
            return new List<StopMonitoringDto>();
        }

        if (!TryBuildRepairedMonitoring(vehiclePosition, timeZone, out var monitoring))
        {
            return new List<StopMonitoringDto>();
        }

        // The current time is taken in the agency's zone so passed checks compare against local
        // times.
        var now = DateTimeHelper.GetCurrentDateTimeOffsetOnTimezone(timeZone);

        StopMonitoringBuilder.ApplyLastKnownEtaFallback(monitoring, timeZone, _lastKnownStopEtaByTripAndStop);
        StopMonitoringBuilder.ApplyScheduledEtaFallback(monitoring, timeZone);
        StopMonitoringBuilder.CalculateHasPassed(monitoring, vehiclePosition, now, isFiltered);

        var result = isFiltered
            ? monitoring.Where(x => !x.IsPassed).ToList()
            : monitoring.ToList();

        return result;
    }

    /// <summary>
    /// Returns null for an unknown, inactive or trip-less vehicle or an agency mismatch; otherwise
    /// wraps the stop monitoring with the trip's shapes, any modified journey geometry and the
    /// stops before the first realtime one.
    /// </summary>
    public ShapeJourneyStop? GetShapeJourneyStop(string vehicleLabel, string? agencyId = null, bool isFiltered = true)
    {
        if (!_vehiclePositionsByLabel.TryGetValue(vehicleLabel, out var vehiclePosition))
        {
            return null;
        }

        if (!vehiclePosition.IsActive)
        {
            return null;
        }

        if (vehiclePosition.TripInfo is null)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(agencyId) &&
            !agencyId.Equals(vehiclePosition.AgencyId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var tripInfo = vehiclePosition.TripInfo;

        var shapeStop = BuildShapeJourneyStop(vehiclePosition, tripInfo, isFiltered);

        return shapeStop;
    }

    /// <summary>
    /// Lists, per other route and boarding stop, the earliest scheduled departure at or after
    /// arrivalTime from the given stop or from stops reachable by an allowed transfer. With
    /// useNdov, the stop is an NDOV stop code and the route is resolved first through active route
    /// ids for the line, then through the planning number map, taking the first match; any
    /// unresolved code gives an empty list.
    /// </summary>
    public async Task<IList<ConnectionRoute>> GetConnectionRoutesAsync(string routeId, string stopId,
        TimeSpan arrivalTime,
        bool useNdov)
    {
        var resolvedRouteId = routeId;
        var usedStopId = stopId;
        if (useNdov)
        {
            if (!_staticStore.StopIdByNdovStopCode.TryGetValue(stopId, out usedStopId))
            {
                return new List<ConnectionRoute>();
            }

            var routeIds = await _staticStore.GetActiveRouteIdsForLineAsync(routeId);
            if (routeIds.Count > 0)
            {
                resolvedRouteId = routeIds[0];
            }
            else if (_staticStore.RouteIdsByNdovPlanningNumber.TryGetValue(routeId, out var planningRouteIds) &&
                planningRouteIds.Count > 0)
            {
                resolvedRouteId = planningRouteIds.First();
            }
            else
            {
                return new List<ConnectionRoute>();
            }
        }

        if (!_staticStore.TripInfoByRouteId.TryGetValue(resolvedRouteId, out var routeTripInfos))
        {
            return new List<ConnectionRoute>();
        }

        // The first trip of the resolved route supplies the route compared against below and the
        // agency whose time zone is used; the indexer requires that agency to have a zone entry.
        var sourceTripInfo = routeTripInfos[0];
        var timezone = _staticStore.TimeZoneInfoByAgencyId[sourceTripInfo.Route.AgencyId];

        var result = new Dictionary<(string RouteId, string DestinationStopId), ScheduledDeparture>();

        foreach (var boardingDepartures in ResolveBoardingStops(resolvedRouteId, usedStopId))
        {
            foreach (var departure in boardingDepartures.Departures)
            {
                var tripInfo = departure.TripInfo;
                var stopInfo = _staticStore.StopInfoByTripPk[tripInfo.Trip.TripPk][departure.StopIndex];
                var stopDto = _staticStore.StopsByPk[stopInfo.StopPk];

                // Departures of the route being arrived on are not connections and are skipped.
                if (tripInfo.Route.Id == sourceTripInfo.Route.Id)
                    continue;

                // GTFS departure seconds become a TimeSpan from the start of the service day, so
                // 36000 seconds compares as 10:00 against arrivalTime.
                var departureTime = TimeSpan.FromSeconds(stopInfo.DepartureSeconds);
                if (departureTime < arrivalTime)
                    continue;

                if (!IsAllowedTransfer(boardingDepartures.Transfer, tripInfo, stopInfo, arrivalTime))
                    continue;

                // Keyed by route and the stop the departure boards at, which is the source stop or
                // a transfer target. Only the earliest departure is kept: departures of route R at
                // 36600 and then 36000 seconds leave the 36000 one.
                if (!result.TryGetValue((tripInfo.Route.Id, stopDto.Id), out var existing))
                {
                    result.Add((tripInfo.Route.Id, stopDto.Id), departure);
                    continue;
                }

                if (departure.DepartureSeconds < existing.DepartureSeconds)
                {
                    result[(tripInfo.Route.Id, stopDto.Id)] = departure;
                }
            }
        }

        var connectionRoutes = new List<ConnectionRoute>(result.Count);
        foreach (var destination in result.Values)
        {
            connectionRoutes.Add(BuildConnectionRoute(destination, timezone, useNdov));
        }

        return connectionRoutes;
    }

    private ShapeJourneyStop BuildShapeJourneyStop(VehiclePosition vehiclePosition, TripInfo tripInfo,
        bool isFiltered)
    {
        // Passes no agency because GetShapeJourneyStop has already checked it.
        var stopMonitoring = GetStopMonitoring(vehiclePosition.VehicleLabel, null, isFiltered);
        var tripId = tripInfo.Trip.Id;
        var tripPk = tripInfo.Trip.TripPk;

        _modifiedJourneyStore.JourneysByTripId.TryGetValue(tripId, out var modifiedJourney);

        var stops = GetStops(stopMonitoring);
        var modifiedStops = GetModifiedStops(modifiedJourney?.Stops);

        // Prepends the trip's earlier static stops to the list in place when realtime monitoring
        // starts part-way through the trip.
        AddMissingShapeStops(tripPk, stops, modifiedJourney, vehiclePosition.CurrentStopSequence);

        var shapeStop = new ShapeJourneyStop
        {
            AgencyId = vehiclePosition.AgencyId,
            TripId = tripId,
            VehicleLabel = vehiclePosition.VehicleLabel,
            Shapes = _staticStore.ShapesByTripPk[tripPk],
            Stops = stops,
            UpdatedShapes = modifiedJourney?.Shapes,
            ModifiedStops = modifiedStops,
        };

        return shapeStop;
    }

    /// <summary>
    /// Converts monitoring rows to shape stops, keeping a stop passed once the remembered ETA says
    /// so, even if the current monitoring no longer reports it as passed.
    /// </summary>
    private IList<ShapeJourneyStopStop> GetStops(IList<StopMonitoringDto> stopMonitoring)
    {
        var result = new List<ShapeJourneyStopStop>(stopMonitoring.Count);
        foreach (var stop in stopMonitoring)
        {
            var monitoringStop = stop.Transform();

            if (!monitoringStop.HasPassed &&
                _lastKnownStopEtaByTripAndStop.TryGetValue((stop.TripId, stop.StopId), out var lastKnownEta) &&
                lastKnownEta.HasPassed)
            {
                monitoringStop.HasPassed = true;
            }

            result.Add(monitoringStop);
        }

        return result;
    }

    /// <summary>
    /// Returns the positions of modified-journey stops that carry at least one modification, or
    /// null when there is no modified journey.
    /// </summary>
    private static IReadOnlyList<MTGeoCoordinate>? GetModifiedStops(IReadOnlyList<JourneyStop>? modifiedStops)
    {
        if (modifiedStops is null)
        {
            return null;
        }

        return modifiedStops
            .Where(x => x.Modifications.Count > 0)
            .Select(x => x.Stop)
            .ToList();
    }

    /// <summary>
    /// Gathers candidate selectors from five indexes keyed by agency, route, trip, stop and route
    /// type, skipping any key the vehicle leaves blank.
    /// </summary>
    private void CollectEntitySelectors(VehiclePosition vehicle, HashSet<MTEntitySelector> result)
    {
        if (!string.IsNullOrWhiteSpace(vehicle.AgencyId))
        {
            result.AddItems(_realtime.EntitySelectorsByAgencyId.GetValueOrDefault(vehicle.AgencyId));
        }

        if (!string.IsNullOrWhiteSpace(vehicle.RouteId))
        {
            result.AddItems(_realtime.EntitySelectorsByRouteId.GetValueOrDefault(vehicle.RouteId));
        }

        if (!string.IsNullOrWhiteSpace(vehicle.TripId))
        {
            result.AddItems(_realtime.EntitySelectorsByTripId.GetValueOrDefault(vehicle.TripId));
        }

        if (!string.IsNullOrWhiteSpace(vehicle.StopId))
        {
            result.AddItems(_realtime.EntitySelectorsByStopId.GetValueOrDefault(vehicle.StopId));
        }

        if (!string.IsNullOrWhiteSpace(vehicle.RouteType))
        {
            result.AddItems(_realtime.EntitySelectorsByRouteType.GetValueOrDefault(vehicle.RouteType));
        }
    }

    /// <summary>
    /// When the first realtime stop has sequence above 1, the static stops with lower sequence are
    /// built and placed before the realtime ones in the caller's list. Example: realtime starts at
    /// sequence 5 and the vehicle's current sequence is 7, so static stops 1 to 4 are added, all
    /// marked passed because each is below 7. With no current sequence or 0, none is marked passed.
    /// Errors are logged and swallowed so the shape is still returned.
    /// </summary>
    private void AddMissingShapeStops(
        long tripPk,
        IList<ShapeJourneyStopStop> realtimeStops,
        ModifiedJourney? modifiedJourney,
        int? currentStopSequence)
    {
        try
        {
            if (realtimeStops.Count == 0)
                return;

            if (!_staticStore.StopInfoByTripPk.TryGetValue(tripPk, out var tripStopInfos))
                return;

            var firstRealtimeSequence = realtimeStops.Min(x => x.Sequence);
            if (firstRealtimeSequence <= 1)
                return;

            // Ids of stops the modified journey marks as added, compared case-insensitively, so
            // prepended stops can carry that flag.
            var addedStopIds = modifiedJourney?.Stops
                .Where(x => x.Kind == JourneyStopKind.Added)
                .Select(x => x.Stop.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
                ?? new HashSet<string>();

            var missingStops = new List<ShapeJourneyStopStop>(firstRealtimeSequence - 1);
            foreach (var stopInfo in tripStopInfos)
            {
                // Stops are read in sequence order, so the first one at or past the realtime start
                // ends the scan.
                if (stopInfo.StopSequence >= firstRealtimeSequence)
                    break;

                // Static stops missing from the stop table are skipped rather than failing.
                if (!_staticStore.StopsByPk.TryGetValue(stopInfo.StopPk, out var stopDto))
                    continue;

                var hasPassed = currentStopSequence.HasValue &&
                                currentStopSequence.Value > 0 &&
                                stopInfo.StopSequence < currentStopSequence.Value;

                missingStops.Add(stopInfo.Transform(
                    stopDto,
                    hasPassed,
                    addedStopIds.Contains(stopDto.Id)));
            }

            if (missingStops.Count == 0)
                return;

            var mergedStops = new List<ShapeJourneyStopStop>(missingStops.Count + realtimeStops.Count);
            mergedStops.AddRange(missingStops);
            mergedStops.AddRange(realtimeStops);

            // The list is cleared and refilled instead of replaced because the caller holds this
            // same list instance.
            realtimeStops.Clear();
            foreach (var stop in mergedStops)
                realtimeStops.Add(stop);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error AddMissingShapeStops");
        }
    }

    /// <summary>
    /// Returns the departures at the source stop, tagged with no transfer, then those at each
    /// transfer target whose transfer matches the arriving route, tagged with that transfer. An
    /// unknown stop id gives an empty array.
    /// </summary>
    private BoardingDepartures[] ResolveBoardingStops(string routeId, string stopId)
    {
        var stopsById = _staticStore.StopsById;

        if (!stopsById.TryGetValue(stopId, out var sourceStop))
        {
            return [];
        }

        var result = new List<BoardingDepartures>();

        if (_staticStore.ScheduledDeparturesByStopPk.TryGetValue(sourceStop.StopPk, out var departures))
        {
            result.Add(new BoardingDepartures(departures, null));
        }

        if (!_staticStore.TransfersByFromStopId.TryGetValue(stopId, out var transfers))
        {
            return result.ToArray();
        }

        foreach (var transfer in transfers)
        {
            // No trip id is passed, so the match is made on the route alone.
            if (!transfer.IsMatchCurrentJourney(string.Empty, routeId))
                continue;

            if (!stopsById.TryGetValue(transfer.ToStopId, out var toStop))
                continue;

            if (!_staticStore.ScheduledDeparturesByStopPk.TryGetValue(toStop.StopPk, out var transferDepartures))
                continue;

            result.Add(new BoardingDepartures(transferDepartures, transfer));
        }

        return result.ToArray();
    }

    /// <summary>
    /// Boarding at the arrival stop itself, with no transfer, is always allowed; through a
    /// transfer, the destination trip and route, the transfer type timing and the default rule must
    /// all accept the departure.
    /// </summary>
    private static bool IsAllowedTransfer(TransferDto? transfer, TripInfo tripInfo, StopInfo stopInfo,
        TimeSpan arrivalTime)
    {
        if (transfer is null)
            return true;

        if (!transfer.IsAllowDestination(tripInfo.Trip.Id, tripInfo.Route.Id))
            return false;

        if (!transfer.IsAllowTransferType(stopInfo.DepartureSeconds, arrivalTime))
            return false;

        if (!transfer.IsAllowDefault(stopInfo.DepartureSeconds, arrivalTime))
            return false;

        return true;
    }

    /// <summary>
    /// Turns one kept departure into the result row, mapping route and stop back to NDOV codes when
    /// asked, taking the first stop code if several exist. Expected times and delays come from the
    /// realtime row for the same trip pk and sequence; with none, they stay null and only the aimed
    /// times are set.
    /// </summary>
    private ConnectionRoute BuildConnectionRoute(ScheduledDeparture departure, TimeZoneInfo timezone, bool useNdov)
    {
        var tripInfo = departure.TripInfo;
        var stopInfo = _staticStore.StopInfoByTripPk[tripInfo.Trip.TripPk][departure.StopIndex];
        var stopDto = _staticStore.StopsByPk[stopInfo.StopPk];
        var routeId = tripInfo.Route.Id;
        var stopId = stopDto.Id;

        if (useNdov)
        {
            if (_staticStore.NdovPlanningNumberByRouteId.TryGetValue(routeId, out var ndovPlanningNumber))
            {
                routeId = ndovPlanningNumber;
            }

            if (_staticStore.NdovStopCodesByStopId.TryGetValue(stopId, out var ndovStopCodes) && ndovStopCodes.Count > 0)
            {
                stopId = ndovStopCodes.First();
            }
        }

        _stopTimeUpdateInfoByTripAndSequence.TryGetValue((tripInfo.Trip.TripPk, stopInfo.StopSequence),
            out var tripUpdate);
        // Expected times are resolved in the agency zone and only their time of day is kept.
        var arrival = tripUpdate?.GetFinalExpectedArrivalTime(timezone);
        var departureExpected = tripUpdate?.GetFinalExpectedDepartureTime(timezone);
        var agency = _staticStore.AgenciesById[tripInfo.Route.AgencyId];

        return new ConnectionRoute
        {
            AgencyId = agency.Id,
            AgencyName = agency.Name,
            RouteId = routeId,
            RouteShortName = tripInfo.Route.ShortName,
            RouteLongName = tripInfo.Route.NormalizedLongName,
            RouteType = RouteTypeConverter.From(tripInfo.Route.Type),
            TripId = tripInfo.Trip.Id,
            StopId = stopId,
            StopSequence = stopInfo.StopSequence,
            AimedArrivalTime = TimeOnly.FromTimeSpan(TimeSpan.FromSeconds(stopInfo.ArrivalSeconds)),
            ExpectedArrivalTime = arrival is null ? null : TimeOnly.FromTimeSpan(arrival.Value.TimeOfDay),
            ArrivalDelay = tripUpdate?.ArrivalDelay,
            AimedDepartureTime = TimeOnly.FromTimeSpan(TimeSpan.FromSeconds(stopInfo.DepartureSeconds)),
            ExpectedDepartureTime =
                departureExpected is null ? null : TimeOnly.FromTimeSpan(departureExpected.Value.TimeOfDay),
            DepartureDelay = tripUpdate?.DepartureDelay
        };
    }

    /// <summary>
    /// Rebuilds remembered ETAs from the current monitoring of every vehicle, stamping each with
    /// the current UTC time. A stop stays passed if it was passed before. Stops without an expected
    /// arrival are not recorded. Older entries not refreshed here survive while their trip is still
    /// active or younger than MaxLastKnownEtaAge; TryAdd makes new values win.
    /// </summary>
    private void RefreshLastKnownStopEtas(IReadOnlyList<VehiclePosition> vehiclePositions,
        IReadOnlySet<string> activeTripIds)
    {
        // Filled during the loop and published afterwards, so trips not seen in this cycle drop
        // out of the service date table.
        var serviceDateCache = new Dictionary<string, DateTimeOffset>();
        var resolvedByTripAndStop = new Dictionary<(string TripId, string StopId), LastKnownStopEta>();

        foreach (var vehicle in vehiclePositions)
        {
            if (string.IsNullOrWhiteSpace(vehicle.AgencyId) ||
                !_staticStore.TimeZoneInfoByAgencyId.TryGetValue(vehicle.AgencyId, out var timeZone))
                continue;

            // The cache is passed so each trip's service date is resolved once per refresh, from
            // the previous table or afresh.
            if (!TryBuildRepairedMonitoring(vehicle, timeZone, out var monitoring, serviceDateCache))
                continue;

            foreach (var stop in monitoring)
            {
                if (!stop.ExpectedArrivalDate.HasValue)
                    continue;

                var stopKey = (stop.TripId, stop.StopId);
                var hasPassed = stop.IsPassed ||
                                (_lastKnownStopEtaByTripAndStop.TryGetValue(stopKey, out var existing) &&
                                 existing.HasPassed);

                resolvedByTripAndStop[stopKey] = new LastKnownStopEta(
                    stop.ExpectedArrivalDate,
                    stop.ExpectedDepartureDate,
                    DateTimeOffset.UtcNow,
                    hasPassed);
            }
        }

        // Written only after the loop so lookups during it still read the previous cycle's service
        // dates.
        Volatile.Write(ref _serviceDateByTripId, serviceDateCache.ToFrozenDictionary());

        var now = DateTimeOffset.UtcNow;
        foreach (var entry in _lastKnownStopEtaByTripAndStop)
        {
            var (tripId, stopId) = entry.Key;
            var last = entry.Value;
            var stillActive = activeTripIds.Contains(tripId);
            var fresh = now - last.ObservedAtUtc <= StopMonitoringBuilder.MaxLastKnownEtaAge;

            if (stillActive || fresh)
            {
                resolvedByTripAndStop.TryAdd((tripId, stopId), last);
            }
        }

        Volatile.Write(ref _lastKnownStopEtaByTripAndStop, resolvedByTripAndStop.ToFrozenDictionary());
    }

    /// <summary>
    /// Builds the monitoring list for an active vehicle that has trip info and stop time rows,
    /// using a service date from the per-call cache, then the published table, then
    /// StopMonitoringBuilder. It then fills missing stops, adds replacement stops and repairs
    /// arrival times, in that order. It returns false, with an empty list, when any precondition
    /// fails or the built list is empty.
    /// </summary>
    private bool TryBuildRepairedMonitoring(
        VehiclePosition vehicle,
        TimeZoneInfo timeZone,
        out List<StopMonitoringDto> monitoring,
        Dictionary<string, DateTimeOffset>? serviceDateCache = null)
    {
        // Assigned first so the out value is never null on any return path.
        monitoring = new List<StopMonitoringDto>();

        if (!vehicle.IsActive)
        {
            return false;
        }

        if (vehicle.TripInfo is null)
        {
            return false;
        }

        if (!_stopTimeUpdateInfo.TryGetValue(vehicle.VehicleLabel, out var stopTimeUpdateInfos))
        {
            return false;
        }

        _modifiedJourneyStore.JourneysByTripId.TryGetValue(vehicle.TripInfo.Trip.Id, out var modifiedJourney);

        var trip = vehicle.TripInfo.Trip;
        DateTimeOffset serviceDate;
        if (serviceDateCache is null || !serviceDateCache.TryGetValue(trip.Id, out serviceDate))
        {
            serviceDate = _serviceDateByTripId.TryGetValue(trip.Id, out var cachedServiceDate)
                ? cachedServiceDate
                : StopMonitoringBuilder.ResolveServiceDate(vehicle, timeZone);
            // Only written when a cache is passed; GetStopMonitoring calls without one and leaves
            // no trace.
            if (serviceDateCache is not null)
                serviceDateCache[trip.Id] = serviceDate;
        }

        monitoring = vehicle.ToStopMonitoring(_staticStore, stopTimeUpdateInfos, modifiedJourney, serviceDate, timeZone);

        if (monitoring.Count == 0)
        {
            return false;
        }

        var hasTripUpdate = vehicle is
            {
                TripUpdate: not null,
                TripInfo: not null
            };

        StopMonitoringBuilder.FillMissingStops(monitoring, vehicle, _staticStore, modifiedJourney, serviceDate, hasTripUpdate);
        StopMonitoringBuilder.AddReplacementStops(monitoring, vehicle, _staticStore, _realtime, modifiedJourney);
        StopMonitoringBuilder.RepairArrivalTimes(monitoring, modifiedJourney, timeZone);

        return true;
    }

    /// <summary>
    /// Reverts a vehicle's location and timestamp to the previous report when the implied speed
    /// exceeds the limit. Example: 2400 apart over 30 s gives 80 per second, above 60, so the old
    /// values are kept. Because the timestamp is reverted too, the next report is measured from the
    /// older one; 2400 over 60 s then gives 40 and is accepted.
    /// </summary>
    private void ApplyPositionPlausibilityGuard(
        List<VehiclePosition> vehiclePositions,
        FrozenDictionary<string, VehiclePosition> previousByLabel)
    {
        foreach (var current in vehiclePositions)
        {
            // Vehicles new in this cycle or without both timestamps are left as reported.
            if (!previousByLabel.TryGetValue(current.VehicleLabel, out var previous))
                continue;

            if (!current.Timestamp.HasValue)
                continue;

            if (!previous.Timestamp.HasValue)
                continue;

            var timeDelta = current.Timestamp.Value - previous.Timestamp.Value;
            // A non-positive time step would make the speed meaningless or divide by zero, so such
            // reports are accepted unchanged.
            if (timeDelta <= TimeSpan.Zero)
                continue;

            var metersMoved = DistanceHelper.HaversineDistance(
                (previous.Location.Latitude, previous.Location.Longitude),
                (current.Location.Latitude, current.Location.Longitude));

            var impliedSpeedMetersPerSecond = metersMoved / timeDelta.TotalSeconds;
            if (impliedSpeedMetersPerSecond <= MaxPlausibleSpeedMetersPerSecond)
                continue;

            current.Location = previous.Location;
            current.Timestamp = previous.Timestamp;
        }
    }
}
