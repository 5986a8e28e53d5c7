/*
 * Contract for querying GTFS data: realtime vehicle and train positions, service alerts,
 * per-vehicle monitoring and journey stops, connections at a stop, and static routes, stops,
 * destinations, trip stops and shapes. Many lookups take optional filters that default to null,
 * and several reads come in sync and async pairs.
 */
using Prireto.Common.Core;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain.API;
using Prireto.Evnolia.Services.API.Domain.GTFS;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IGtfsApiServices
{
    IReadOnlyList<VehiclePosition> LoadVehiclePositions(IList<string>? agencyIds = null, string? tripId = null, string? vehicleLabel = null);
    /// <summary>
    /// Unlike vehicle positions, train positions come wrapped in Response and accept an extra lrv
    /// filter.
    /// </summary>
    Task<Response<IReadOnlyList<TrainPosition>>> LoadTrainPositionsAsync(IList<string>? agencyIds = null, string? tripId = null, string? vehicleLabel = null, string? lrv = null);
    /// <summary>
    /// The agency may be null, but the vehicle label is required. isFiltered defaults to true.
    /// </summary>
    VehicleMonitoring? LoadVehicleMonitoringConnection(string? agencyId, string vehicleLabel, bool isFiltered = true);
    IList<ServiceAlert> LoadServiceAlerts(string? routeId = null, string? tripId = null, string? stopId = null, string? agencyId = null, string? routeType = null, string? cause = null, string? effect = null);
    Task<ShapeJourneyStop?> LoadShapeJourneyStopsAsync(string? agencyId, string vehicleLabel);
    StopMonitoring? LoadStopMonitoring(string? agencyId, string? stopId, string vehicleLabel);
    /// <summary>
    /// useNdov defaults to false here and in GetTransferParamsWithMultipleAgenciesAsync.
    /// arrivalTime is passed as a TimeSpan.
    /// </summary>
    Task<IList<ConnectionRoute>> LoadConnectionRoutesAsync(string routeId, string stopId, TimeSpan arrivalTime, bool useNdov = false);
    Task<Route?> LoadRouteByIdAsync(string routeId);
    Route? LoadRouteById(string routeId);
    Task<Stop?> LoadStopByIdAsync(string stopId);
    Stop? LoadStopById(string stopId);
    Task<IList<Stop>> LoadStopsAsync();
    /// <summary>
    /// This overload takes DynamicFilterParams and returns one PagedResult instead of the full stop
    /// list.
    /// </summary>
    Task<PagedResult<Stop>> LoadStopsAsync(DynamicFilterParams filterParams);
    IList<Route> LoadRoutes();
    Task<IList<Route>> LoadRoutesAsync(string? agencyId = null);
    IList<RouteDestination> LoadRouteDestinations(string routeId);
    Task<IList<RouteDestination>> LoadRouteDestinationsAsync(string routeId);
    IList<TripStopInfo> LoadTripStopInfo(string tripId);
    Task<IList<TripStopInfo>> LoadTripStopInfoAsync(string tripId);
    /// <summary>
    /// Returns RouteStop records, not TripStopInfo, and is keyed by route rather than by trip.
    /// </summary>
    Task<IList<RouteStop>> LoadTripStopInfoByRouteAsync(string routeId);
    Task<IList<RouteStop>> LoadTripStopInfoByAllRouteAsync(string? agencyId = null);
    Task<IList<RouteShape>> LoadRouteShapesAsync(IList<string>? routeIds = null, IList<string>? tripIds = null);
    /// <summary>
    /// Takes a feed info tag and reports the outcome as Response&lt;bool&gt;.
    /// </summary>
    Task<Response<bool>> NotifyStaticFeedUpdatedAsync(string feedInfoTag);
    Task<Response<IList<TransferParam>>> GetTransferParamsWithMultipleAgenciesAsync(bool useNdov = false);
    Response<IList<VehicleDetour>> GetVehiclesWithDetour();
}
