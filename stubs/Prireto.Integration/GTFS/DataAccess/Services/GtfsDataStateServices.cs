// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the GTFS-realtime state of vehicles.
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.Domain.API;

namespace Prireto.Integration.GTFS.DataAccess.Services;

/// <summary>The state of the asked vehicles (by label) that the last realtime feed positions; the others are left out.</summary>
public class GtfsDataStateServices : IGtfsDataStateServices
{
    private readonly IGtfsRealtimeStateReader _realtimeState;

    public GtfsDataStateServices(IGtfsRealtimeStateReader realtimeState)
    {
        _realtimeState = realtimeState;
    }

    public Task<IList<GtfsRtState>> LoadGtfsRtStateAsync(IList<string> vehicleIds) =>
        Task.FromResult<IList<GtfsRtState>>(_realtimeState.VehiclePositions.Values
            .Where(x => vehicleIds.Contains(x.LabelDisplay))
            .Select(x => new GtfsRtState
            {
                VehicleId = x.LabelDisplay,
                TripId = x.TripId,
                RouteId = x.TripRouteId,
                CurrentStatus = x.CurrentStatus,
                LastUpdate = DateTimeOffset.FromUnixTimeSeconds(x.Timestamp).UtcDateTime
            })
            .ToList());
}
