// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the monitoring of a vehicle's journey and next stops.
using Prireto.Integration.GTFS.DataAccess.Domain;

namespace Prireto.Integration.GTFS.Domain.API;

public class VehicleMonitoring
{
    public string? AgencyId { get; set; }
    public string VehicleLabel { get; set; } = string.Empty;
    public string TripId { get; set; } = string.Empty;
    public string RouteId { get; set; } = string.Empty;
    public IList<StopMonitoringDto> Stops { get; set; } = [];
}

public class StopMonitoring
{
    public string? AgencyId { get; set; }
    public string VehicleLabel { get; set; } = string.Empty;
    public string TripId { get; set; } = string.Empty;
    public string RouteId { get; set; } = string.Empty;
    public IList<StopMonitoringDto> Stops { get; set; } = [];
}
