/*
 * Contract for NDOV data: routes, destinations and stops per route or trip, vehicle positions,
 * monitoring and stop monitoring for a trip and vehicle number, journey stops, and connections at
 * a stop. All calls are async.
 */
using Prireto.Common.Core;
using Prireto.Integration.NDOV.Domain.API;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface INdovApiServices
{
    Task<IList<Route>> LoadRoutesAsync();
    Task<IList<RouteDestination>> LoadRouteDestinationsAsync(string routeId);
    Task<IList<TripStopInfo>> LoadTripStopInfosAsync(string tripId);
    Task<IList<StopByRoute>> LoadTripStopInfosByRouteAsync(string routeId);
    Task<IList<StopByRoute>> LoadTripStopInfosByAllRoutesAsync();
    /// <summary>
    /// The vehicle number is optional and defaults to null.
    /// </summary>
    Task<IList<VehiclePosition>> LoadVehiclePositionsAsync(string? vehicleNumber = null);
    Task<IList<VehicleMonitoringConnection>> LoadVehicleMonitoringConnectionsAsync(string agencyId, string tripId, string vehicleNumber, string? stopId = null);
    /// <summary>
    /// stopId is optional, while agency, trip and vehicle number are required.
    /// </summary>
    Task<IList<StopMonitoring>> LoadStopMonitoringListAsync(string agencyId, string tripId, string vehicleNumber, string? stopId = null);
    Task<ShapeJourneyStop?> LoadShapeJourneyStopAsync(string routeId, string vehicleNumber);
    Task<IList<ConnectionRoute>> LoadConnectionRoutesAsync(string stopId, string routeId, TimeSpan arrivalTime);
    /// <summary>
    /// The only call here that takes no argument and wraps its result in Response.
    /// </summary>
    Task<Response<bool>> ImportTimetableAsync();
}
