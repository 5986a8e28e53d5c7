// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): a vehicle position of the realtime feed.
namespace Prireto.Integration.GTFS.Domain;

/// <summary>A GTFS-realtime VehiclePosition entity as the realtime import keeps it.</summary>
public class MTVehiclePosition
{
    public string? TripId { get; set; }
    public string? TripRouteId { get; set; }
    public int? TripDirectionId { get; set; }
    public TimeSpan? TripStartTime { get; set; }
    public DateOnly? TripStartDate { get; set; }

    /// <summary>The numeric vehicle id of the feed's vehicle descriptor.</summary>
    public long? VehicleId { get; set; }

    public string? Label { get; set; }

    /// <summary>The label shown for the vehicle; the key of the vehicle in the services.</summary>
    public string LabelDisplay { get; set; } = string.Empty;

    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double Bearing { get; set; }
    public double Speed { get; set; }
    public int? CurrentStopSequence { get; set; }
    public string? StopId { get; set; }

    /// <summary>The vehicle stop status: <c>IncomingAt</c>, <c>StoppedAt</c> or <c>InTransitTo</c>.</summary>
    public string CurrentStatus { get; set; } = string.Empty;

    public string CongestionLevel { get; set; } = string.Empty;
    public string OccupancyStatus { get; set; } = string.Empty;

    /// <summary>The moment of the position in Unix seconds.</summary>
    public long Timestamp { get; set; }

    /// <summary>The version of the feed the position came from.</summary>
    public string Version { get; set; } = string.Empty;
}
