/*
 * Contract for GTFS state exposed as read-only lists and a FrozenDictionary of active vehicle
 * positions keyed by string. Refresh and RefreshAlerts renew that state. It also offers
 * per-vehicle stop monitoring, journey stop and connection route queries.
 */
using System.Collections.Frozen;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain.API;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IGtfsApiStore
{
    IReadOnlyList<VehiclePosition> VehiclePositions { get; }
    IReadOnlyList<ServiceAlert> ServiceAlerts { get; }
    FrozenDictionary<string, VehiclePosition> ActiveVehiclePositions { get; }

    void Refresh();
    void RefreshAlerts();
    IList<StopMonitoringDto> GetStopMonitoring(string vehicleLabel, string? agencyId = null, bool isFiltered = true);
    ShapeJourneyStop? GetShapeJourneyStop(string vehicleLabel, string? agencyId = null, bool isFiltered = true);
    Task<IList<ConnectionRoute>> GetConnectionRoutesAsync(string routeId, string stopId, TimeSpan arrivalTime, bool useNdov);
}
