// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): reading the stored NDOV data.
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.NDOV.DataAccess.Domain;
using Prireto.Integration.NDOV.Domain.API;

namespace Prireto.Integration.NDOV.DataAccess.Interfaces;

public interface INdovDataReadServices
{
    Task<IList<LineDto>> LoadLinesAsync();

    Task<IList<RouteDestination>> LoadRouteDestinationsAsync(IReadOnlyList<LexiconRule> rules, string routeId);

    Task<IList<TripStopInfo>> LoadTripStopInfosAsync(IReadOnlyList<LexiconRule> rules, string tripId);

    Task<IList<StopByRoute>> LoadTripStopInfosByLineAsync(IReadOnlyList<LexiconRule> rules, string lineId);

    Task<IList<StopByRoute>> LoadTripStopInfosByAllLinesAsync(IReadOnlyList<LexiconRule> rules);

    Task<IList<VehiclePosition>> LoadVehiclePositionsAsync(string? vehicleNumber = null);

    /// <summary>The stops of the vehicle's journey; <paramref name="includePassed"/> keeps the stops already passed.</summary>
    Task<IList<RawStopMonitoring>> LoadRawStopMonitoringListAsync(IReadOnlyList<LexiconRule> rules, string agencyId,
        string tripId, string vehicleNumber, string? stopId, bool includePassed);

    Task<ShapeJourneyStop?> LoadShapeJourneyStopAsync(IReadOnlyList<LexiconRule> rules, string routeId, string vehicleNumber);

    Task<IList<ConnectionRoute>> LoadConnectionRoutesAsync(string stopId, string routeId, TimeSpan arrivalTime);
}
