using Prireto.Common.Core;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Domain.GTFS;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.Domain.API;
using Prireto.Integration.GTFS.Interfaces;
using Microsoft.Extensions.Logging;
using Route = Prireto.Integration.GTFS.Domain.API.Route;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode.Builder;
using Prireto.Integration.GTFS.DataAccess.Tasks;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

namespace Prireto.Evnolia.Services.API.Services;

/// <summary>
///     Class GtfsApiServices.
/// </summary>
public class GtfsApiServices : IGtfsApiServices
{
    private readonly IGTFSServices _gtfsServices;
    private readonly IGtfsDataReadServices _gtfsDataReadServices;
    private readonly ILRVManagerServices _lrvManagerServices;
    private readonly ILexiconMapProvider _lexiconMapProvider;
    private readonly IStopPropertyProvider _stopPropertyProvider;
    private readonly IGtfsStaticImporter _gtfsStaticImporter;
    private readonly IGtfsStaticStore _gtfsStaticStore;
    private readonly IGtfsApiStore _gtfsApiStore;
    private readonly IGTFSServicesSettingsProvider _gtfsServicesSettingsProvider;
    private readonly ILoggerFactory _loggerFactory;
    private readonly OperatorInfoSettings _operatorInfoSettings;

    private readonly ILogger<GtfsApiServices> _logger;

    /// <summary>
    ///     Initializes a new instance of the <see cref="GtfsApiServices" /> class
    /// </summary>
    /// <param name="services"></param>
    /// <param name="dataReadServices"></param>
    /// <param name="lrvManagerServices"></param>
    /// <param name="lexiconMapProvider"></param>
    /// <param name="stopPropertyProvider"></param>
    /// <param name="gtfsApiStore"></param>
    public GtfsApiServices(IGTFSServices services,
        IGtfsDataReadServices dataReadServices,
        ILRVManagerServices lrvManagerServices,
        ILexiconMapProvider lexiconMapProvider,
        IStopPropertyProvider stopPropertyProvider,
        IGtfsStaticImporter staticImporter,
        IGtfsStaticStore staticStore,
        IGtfsApiStore apiStore,
        IGTFSServicesSettingsProvider servicesSettingsProvider,
        IOperatorInfoSettingsProvider operatorInfoSettingsProvider,
        ILoggerFactory loggerFactory)
    {
        _gtfsServices = services;
        _gtfsDataReadServices = dataReadServices;
        _lrvManagerServices = lrvManagerServices;
        _lexiconMapProvider = lexiconMapProvider;
        _stopPropertyProvider = stopPropertyProvider;
        _gtfsStaticImporter = staticImporter;
        _gtfsStaticStore = staticStore;
        _gtfsApiStore = apiStore;
        _gtfsServicesSettingsProvider = servicesSettingsProvider;
        // The factory is kept so that each import task can create its own loggers.
        _loggerFactory = loggerFactory;
        // Operator settings are read once here. A later change to them is not seen by this
        // instance, including the HasNdovInfo flag used for imports.
        _operatorInfoSettings = operatorInfoSettingsProvider.Get();
        _logger = _loggerFactory.CreateLogger<GtfsApiServices>();
    }

    /// <summary>
    ///     Loads the vehicle positions.
    /// </summary>
    /// <param name="agencyIds">The agency ids.</param>
    /// <param name="tripId">The trip identifier.</param>
    /// <param name="vehicleLabel">The vehicle label.</param>
    /// <returns></returns>
    public IReadOnlyList<VehiclePosition> LoadVehiclePositions(IList<string>? agencyIds = null, string? tripId = null, string? vehicleLabel = null)
    {
        IReadOnlyList<VehiclePosition> result = _gtfsApiStore.VehiclePositions;
        // When no filter is given, the store list itself is returned. Any non-null argument, even
        // an empty one, goes through FilterVehiclePositions and produces a new list.
        if (agencyIds is null && tripId is null && vehicleLabel is null)
        {
            return result;
        }

        return FilterVehiclePositions(agencyIds, tripId, vehicleLabel, result);
    }
    
    /// <summary>
    ///     Loads the train positions asynchronous.
    /// </summary>
    /// <param name="agencyIds">The agency ids.</param>
    /// <param name="tripId">The trip id.</param>
    /// <param name="vehicleLabel">The vehicle label.</param>
    /// <param name="lrv">The LRV.</param>
    /// <returns></returns>
    public async Task<Response<IReadOnlyList<TrainPosition>>> LoadTrainPositionsAsync(IList<string>? agencyIds = null, string? tripId = null, string? vehicleLabel = null, string? lrv = null)
    {
        try
        {
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(3));
            IReadOnlyList<VehiclePosition> result = _gtfsApiStore.VehiclePositions;
            // The filter is skipped when all three filters are null, matching
            // LoadVehiclePositions.
            if (agencyIds is not null || tripId is not null || vehicleLabel is not null)
            {
                result = FilterVehiclePositions(agencyIds, tripId, vehicleLabel, result);
            }

            // Only positions whose RouteType equals "Tram" in any letter case become trains.
            // Positions with a null or empty RouteType are dropped.
            List<TrainPosition> trainPositions = result.Where(x => !string.IsNullOrEmpty(x.RouteType) && x.RouteType.Equals("Tram", StringComparison.InvariantCultureIgnoreCase)).Select(x => x.ToTrain()).ToList();
            Response<Dictionary<string, IList<string>>> consistLrvResponse = await _lrvManagerServices.GetLrvListMappedToTrainAsync(cts.Token);
            if (!consistLrvResponse.IsSuccess)
            {
                // If the LRV mapping cannot be loaded, the tram positions are still returned
                // without consist data. That fallback only applies when no lrv filter is
                // requested, because the filter needs the mapping to work.
                return string.IsNullOrEmpty(lrv)
                    ? Response<IReadOnlyList<TrainPosition>>.Success(trainPositions)
                    : Response<IReadOnlyList<TrainPosition>>.Error(consistLrvResponse.Message);
            }

            // On success the value is taken as non-null.
            foreach (KeyValuePair<string, IList<string>> pair in consistLrvResponse.Value!)
            {
                // Only the first train whose label matches a key gets the consist. Mapping keys
                // with no matching train are ignored.
                TrainPosition? trainPosition = trainPositions.FirstOrDefault(x => x.VehicleLabel.Equals(pair.Key, StringComparison.OrdinalIgnoreCase));
                if (trainPosition is not null)
                {
                    trainPosition.ConsistLrv = pair.Value;
                }
            }

            List<TrainPosition> filteredTrainPositions = trainPositions;
            if (!string.IsNullOrEmpty(lrv))
            {
                // The lrv filter is a substring test using string.Contains without a comparison
                // argument, so it is ordinal and case-sensitive, unlike the label matching above.
                // Trains that received no consist mapping only pass if their existing ConsistLrv
                // already contains a match.
                filteredTrainPositions = trainPositions.Where(x => x.ConsistLrv.Any(y => y.Contains(lrv))).ToList();
            }

            return Response<IReadOnlyList<TrainPosition>>.Success(filteredTrainPositions);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on LoadTrainPositions. Message [{exceptionMessage}]", e.Message);
            return Response<IReadOnlyList<TrainPosition>>.Error(e.Message);
        }
    }

    /// <summary>
    ///     Loads the vehicle monitoring connection.
    /// </summary>
    /// <param name="agencyId">The agency identifier.</param>
    /// <param name="vehicleLabel">The vehicle label.</param>
    /// <param name="isFiltered"></param>
    /// <returns></returns>
    public VehicleMonitoring? LoadVehicleMonitoringConnection(string? agencyId, string vehicleLabel, bool isFiltered = true)
    {
        // An empty label returns null without querying the store.
        if (string.IsNullOrEmpty(vehicleLabel))
        {
            return null;
        }

        var result = _gtfsApiStore.GetStopMonitoring(vehicleLabel, agencyId, isFiltered);
        // Null means no monitoring data, so the builder always receives at least one entry.
        if (result.Count == 0)
        {
            return null;
        }

        VehicleMonitoringBuilder vehicleMonitoringBuilder = new(result);
        return vehicleMonitoringBuilder.Build();
    }

    /// <summary>
    ///     Loads the service alerts.
    /// </summary>
    /// <param name="agencyId">The agency identifier.</param>
    /// <param name="tripId">The trip identifier.</param>
    /// <param name="stopId">The stop identifier.</param>
    /// <returns></returns>
    public IList<ServiceAlert> LoadServiceAlerts(string? routeId = null, string? tripId = null, string? stopId = null, string? agencyId = null, string? routeType = null, string? cause = null, string? effect = null)
    {
        // All non-null arguments are combined into one predicate. The result is a new list, so
        // later store updates do not change it.
        var predicate = ServiceAlertExtensions.CreatePredicate(routeId, tripId, stopId, agencyId, routeType, cause, effect);
        return _gtfsApiStore.ServiceAlerts.Where(predicate).ToList();
    }

    /// <summary>
    ///     Loads the shape journey stops asynchronous.
    /// </summary>
    /// <param name="agencyId">The agency identifier.</param>
    /// <param name="vehicleLabel">The vehicle label.</param>
    /// <returns></returns>
    public async Task<ShapeJourneyStop?> LoadShapeJourneyStopsAsync(string? agencyId, string vehicleLabel)
    {
        ShapeJourneyStop? shapeJourney = _gtfsApiStore.GetShapeJourneyStop(vehicleLabel, agencyId, isFiltered: true);
        // Stop properties are only resolved when there are stops. A missing journey is returned as
        // null.
        if (shapeJourney?.Stops is not null && shapeJourney.Stops.Any())
        {
            shapeJourney.Stops = await _stopPropertyProvider.GetStopsAsync<ShapeJourneyStopStop>(null, shapeJourney.Stops);
        }

        return shapeJourney;
    }

    /// <summary>
    ///     Loads the stop monitoring.
    /// </summary>
    /// <param name="agencyId">The agency identifier.</param>
    /// <param name="stopId">The stop identifier.</param>
    /// <param name="vehicleLabel">The vehicle label.</param>
    /// <returns></returns>
    public StopMonitoring? LoadStopMonitoring(string? agencyId, string? stopId, string vehicleLabel)
    {
        if (string.IsNullOrEmpty(vehicleLabel))
        {
            return null;
        }

        var result = _gtfsApiStore.GetStopMonitoring(vehicleLabel, agencyId, isFiltered: true);
        if (result.Count == 0)
        {
            return null;
        }

        // The stop filter uses exact, case-sensitive equality. A null or empty stopId keeps every
        // stop. If no stop matches, null is returned rather than an empty monitoring.
        if (!string.IsNullOrEmpty(stopId))
        {
            result = result.Where(x => x.StopId == stopId).ToList();
            if (result.Count == 0)
            {
                return null;
            }
        }

        StopMonitoringBuilder stopMonitoringBuilder = new(result);
        return stopMonitoringBuilder.Build();
    }

    /// <summary>
    ///     Loads the route connections asynchronous.
    /// </summary>
    /// <param name="routeId">The route identifier.</param>
    /// <param name="stopId">The stop identifier.</param>
    /// <param name="arrivalTime">The arrival time.</param>
    /// <returns></returns>
    public async Task<IList<ConnectionRoute>> LoadConnectionRoutesAsync(string routeId, string stopId, TimeSpan arrivalTime, bool useNdov = false)
    {
        return await _gtfsApiStore.GetConnectionRoutesAsync(routeId, stopId, arrivalTime, useNdov);
    }

    /// <summary>
    ///     Loads the route by identifier asynchronous.
    /// </summary>
    /// <param name="routeId">The route identifier.</param>
    /// <returns></returns>
    public async Task<Route?> LoadRouteByIdAsync(string routeId)
    {
        return await _gtfsDataReadServices.LoadRouteByIdAsync(routeId);
    }
    
    /// <summary>
    ///     Loads the route by identifier.
    /// </summary>
    /// <param name="routeId">The route identifier.</param>
    /// <returns></returns>
    public Route? LoadRouteById(string routeId)
    {
        return _gtfsDataReadServices.LoadRouteById(routeId);
    }
    
    /// <summary>
    ///     Loads the stop by identifier asynchronous.
    /// </summary>
    /// <param name="stopId">The stop identifier.</param>
    /// <returns></returns>
    public async Task<Stop?> LoadStopByIdAsync(string stopId)
    {
        return await _gtfsDataReadServices.LoadStopByIdAsync(_lexiconMapProvider.Rules, stopId);
    }
    
    /// <summary>
    ///     Loads the stop by identifier.
    /// </summary>
    /// <param name="stopId">The stop identifier.</param>
    /// <returns></returns>
    public Stop? LoadStopById(string stopId)
    {
        return _gtfsDataReadServices.LoadStopById(_lexiconMapProvider.Rules, stopId);
    }

    /// <summary>
    ///     Loads the stops asynchronous.
    /// </summary>
    /// <returns></returns>
    public async Task<IList<Stop>> LoadStopsAsync()
    {
        return await _gtfsDataReadServices.LoadStopsAsync(_lexiconMapProvider.Rules);
    }

    public async Task<PagedResult<Stop>> LoadStopsAsync(DynamicFilterParams filterParams)
    {
        return await _gtfsDataReadServices.LoadStopsAsync(_lexiconMapProvider.Rules, filterParams);
    }

    /// <summary>
    ///     Returns the routes
    /// </summary>
    /// <returns>A list of routes</returns>
    public IList<Route> LoadRoutes()
    {
        return _gtfsDataReadServices.LoadRoutes();
    }
    
    /// <summary>
    ///     Loads the routes asynchronous.
    /// </summary>
    /// <returns></returns>
    public async Task<IList<Route>> LoadRoutesAsync(string? agencyId = null)
    {
        return await _gtfsDataReadServices.LoadRoutesAsync(agencyId);
    }

    /// <summary>
    ///     Returns the route destinations
    /// </summary>
    /// <returns>A list of route destinations</returns>
    public IList<RouteDestination> LoadRouteDestinations(string routeId)
    {
        return _gtfsDataReadServices.LoadRouteDestinations(_lexiconMapProvider.Rules, routeId);
    }

    /// <summary>
    ///     Returns the route destinations
    /// </summary>
    /// <returns>A list of route destinations</returns>
    public async Task<IList<RouteDestination>> LoadRouteDestinationsAsync(string routeId)
    {
        return await _gtfsDataReadServices.LoadRouteDestinationsAsync(_lexiconMapProvider.Rules, routeId);
    }

    /// <summary>
    ///     Loads the trip stop information.
    /// </summary>
    /// <param name="tripId">The trip identifier.</param>
    /// <returns></returns>
    public IList<TripStopInfo> LoadTripStopInfo(string tripId)
    {
        return _gtfsDataReadServices.LoadTripStopInfo(_lexiconMapProvider.Rules, tripId);
    }

    /// <summary>
    ///     Loads the trip stop information asynchronous.
    /// </summary>
    /// <param name="tripId">The trip identifier.</param>
    /// <returns></returns>
    public async Task<IList<TripStopInfo>> LoadTripStopInfoAsync(string tripId)
    {
        // The loader is passed as a delegate, so the stop property provider decides when the trip
        // stops are read.
        return await _stopPropertyProvider.GetStopsAsync(async () => await _gtfsDataReadServices.LoadTripStopInfoAsync(_lexiconMapProvider.Rules, tripId));
    }

    /// <summary>
    ///     Loads the trip stop information by route asynchronous.
    /// </summary>
    /// <param name="routeId">The route id.</param>
    /// <returns></returns>
    public async Task<IList<RouteStop>> LoadTripStopInfoByRouteAsync(string routeId)
    {
        return await _stopPropertyProvider.GetStopsAsync(async () => await _gtfsDataReadServices.LoadTripStopInfoByRouteAsync(_lexiconMapProvider.Rules, routeId));
    }

    /// <summary>
    ///     Loads the trip stop information by All route asynchronous.
    /// </summary>
    /// <returns></returns>
    public async Task<IList<RouteStop>> LoadTripStopInfoByAllRouteAsync(string? agencyId = null)
    {
        return await _stopPropertyProvider.GetStopsAsync(async () => await _gtfsDataReadServices.LoadTripStopInfoByAllRouteAsync(_lexiconMapProvider.Rules, agencyId));
    }

    /// <summary>
    ///     Loads the route shapes asynchronous.
    /// </summary>
    /// <param name="routeIds">The route ids.</param>
    /// <param name="tripIds">The trip ids.</param>
    /// <returns></returns>
    public async Task<IList<RouteShape>> LoadRouteShapesAsync(IList<string>? routeIds = null, IList<string>? tripIds = null)
    {
        return await _gtfsDataReadServices.LoadRouteShapesAsync(routeIds, tripIds);
    }

    /// <summary>
    ///     Updates the static gtfs data asynchronous.
    /// </summary>
    /// <param name="feedInfoTag">The feed information tag.</param>
    /// <returns>System.Threading.Tasks.Task.</returns>
    public async Task<Response<bool>> NotifyStaticFeedUpdatedAsync(string feedInfoTag)
    {
        // A new import task is built on every notification. The NDOV flag comes from the operator
        // settings, not from the caller.
        ImportStaticGTFSTask importStaticGTFSTask = new(
            _gtfsServices,
            _gtfsStaticStore,
            _gtfsStaticImporter,
            _gtfsServicesSettingsProvider,
            _loggerFactory
        );
        return await importStaticGTFSTask.ExecuteAsync(_lexiconMapProvider.Rules, feedInfoTag, _operatorInfoSettings.HasNdovInfo);
    }

    /// <summary>
    /// Gets transfer parameters for vehicles with connections to multiple agencies
    /// </summary>
    /// <returns>A collection of transfer parameters for vehicles with cross-agency connections</returns>
    public async Task<Response<IList<TransferParam>>> GetTransferParamsWithMultipleAgenciesAsync(bool useNdov = false)
    {
        List<TransferParam> result = new();
        var activeVehicles = _gtfsApiStore.ActiveVehiclePositions;
        // Vehicles are handled one at a time, and each one awaits its connection query before the
        // next starts. Run time therefore grows with the number of active vehicles.
        foreach (var vehicleLabel in activeVehicles.Keys)
        {
            var monitoringResults = _gtfsApiStore.GetStopMonitoring(vehicleLabel, isFiltered: true);
            if (monitoringResults.Count > 0)
            {
                // Only the first monitoring entry of each vehicle is checked. If it has no
                // expected arrival, the current UTC time of day is used. An expected arrival of
                // 14:05+02:00 gives 14:05, because TimeOfDay is read in the value's own offset.
                var firstMonitoring = monitoringResults.First();
                var arrivalTime = firstMonitoring.ExpectedArrivalDate?.TimeOfDay ?? DateTimeOffset.UtcNow.TimeOfDay;
                var connections = await _gtfsApiStore.GetConnectionRoutesAsync(firstMonitoring.RouteId, firstMonitoring.StopId, arrivalTime, useNdov);
                if (connections.Count > 0)
                {
                    // A vehicle qualifies when at least one connection has an agency id that
                    // differs from the vehicle's own. The comparison is ordinal and
                    // case-sensitive.
                    var connectionsAgency = connections.Where(x => !x.AgencyId.Equals(firstMonitoring.AgencyId)).ToList();
                    if (connectionsAgency.Any())
                    {
                        result.Add(new TransferParam(firstMonitoring.VehicleLabel, firstMonitoring.RouteId, firstMonitoring.StopId, arrivalTime));
                    }
                }
            }
        }

        // An empty result is returned as a Warning carrying an empty list, not as Success. Callers
        // tell the two cases apart by status.
        return result.Count > 0
            ? Response<IList<TransferParam>>.Success(result)
            : Response<IList<TransferParam>>.Warning(new List<TransferParam>(), "No transfer parameters found");
    }

    public Response<IList<VehicleDetour>> GetVehiclesWithDetour()
    {
        List<VehicleDetour> result = new();
        var activeVehicles = _gtfsApiStore.ActiveVehiclePositions;
        foreach (var vehicleLabel in activeVehicles.Keys)
        {
            var monitoringResults = _gtfsApiStore.GetStopMonitoring(vehicleLabel, isFiltered: true);
            var totalDetours = monitoringResults.Count(x => x.IsDetour);
            var totalReplacements = monitoringResults.Count(x => x.IsReplacement);
            // Only vehicles with at least one detour stop are listed. Replacement stops are
            // counted for those vehicles, but replacements alone do not get a vehicle listed.
            if (totalDetours > 0)
            {
                result.Add(new VehicleDetour(vehicleLabel, totalReplacements > 0, totalDetours, totalReplacements));
            }
        }

        return result.Count > 0
            ? Response<IList<VehicleDetour>>.Success(result)
            : Response<IList<VehicleDetour>>.Warning(new List<VehicleDetour>(), "No active vehicles has detour");
    }
    
    private static List<VehiclePosition> FilterVehiclePositions(IList<string>? agencyIds, string? tripId, string? vehicleLabel, IReadOnlyList<VehiclePosition> source)
    {
        var result = new List<VehiclePosition>();

        foreach (VehiclePosition vp in source)
        {
            // A vehicle without an agency id is kept even when agency ids are given. The match is
            // a case-insensitive substring test, so a requested id of "A" also matches the agency
            // "AB". A null or empty agencyIds list applies no agency filter.
            if (agencyIds is { Count: > 0 } && !string.IsNullOrWhiteSpace(vp.AgencyId) &&
                !agencyIds.Any(x => vp.AgencyId.Contains(x, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // A null or whitespace tripId applies no trip filter. Otherwise the match is exact and
            // ignores case.
            if (!string.IsNullOrWhiteSpace(tripId) &&
                !string.Equals(vp.TripId, tripId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Same rule as the trip filter: a null or whitespace label is ignored, and otherwise
            // the match is exact and ignores case.
            if (!string.IsNullOrWhiteSpace(vehicleLabel) &&
                !string.Equals(vp.VehicleLabel, vehicleLabel, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            result.Add(vp);
        }

        return result;
    }
}
