// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): building the journey and stop monitoring.
// Both are built from the monitored stops of a vehicle.
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain.API;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode.Builder;

public class VehicleMonitoringBuilder
{
    private readonly IList<StopMonitoringDto> _stops;

    public VehicleMonitoringBuilder(IList<StopMonitoringDto> stops)
    {
        _stops = stops;
    }

    /// <summary>The journey of the vehicle of the first stop; null without stops.</summary>
    public VehicleMonitoring? Build()
    {
        var first = _stops.FirstOrDefault();
        if (first is null)
        {
            return null;
        }

        return new VehicleMonitoring
        {
            AgencyId = first.AgencyId,
            VehicleLabel = first.VehicleLabel,
            TripId = first.TripId,
            RouteId = first.RouteId,
            Stops = _stops.OrderBy(stop => stop.StopSequence).ToList()
        };
    }
}

public class StopMonitoringBuilder
{
    private readonly IList<StopMonitoringDto> _stops;

    public StopMonitoringBuilder(IList<StopMonitoringDto> stops)
    {
        _stops = stops;
    }

    /// <summary>The stops still ahead of the vehicle of the first stop; null without stops.</summary>
    public StopMonitoring? Build()
    {
        var first = _stops.FirstOrDefault();
        if (first is null)
        {
            return null;
        }

        return new StopMonitoring
        {
            AgencyId = first.AgencyId,
            VehicleLabel = first.VehicleLabel,
            TripId = first.TripId,
            RouteId = first.RouteId,
            Stops = _stops.Where(stop => !stop.IsPassed).OrderBy(stop => stop.StopSequence).ToList()
        };
    }
}
