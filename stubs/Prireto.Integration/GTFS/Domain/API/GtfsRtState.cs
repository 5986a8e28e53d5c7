// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the GTFS-realtime state of a vehicle.
namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>Where the last realtime feed puts a vehicle; the services layer hands it to the API unread.</summary>
public class GtfsRtState
{
    /// <summary>The vehicle's label (<c>LabelDisplay</c> of its position).</summary>
    public string VehicleId { get; set; } = string.Empty;

    public string? TripId { get; set; }
    public string? RouteId { get; set; }

    /// <summary>The vehicle stop status: <c>IncomingAt</c>, <c>StoppedAt</c> or <c>InTransitTo</c>.</summary>
    public string CurrentStatus { get; set; } = string.Empty;

    /// <summary>The moment of the position (UTC).</summary>
    public DateTime LastUpdate { get; set; }
}
