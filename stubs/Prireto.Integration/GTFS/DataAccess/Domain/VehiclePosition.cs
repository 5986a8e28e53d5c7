// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): a vehicle with its position, trip and trip update.
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Domain.API;

namespace Prireto.Integration.GTFS.DataAccess.Domain;

public class VehiclePosition
{
    public string? AgencyId { get; set; }
    public string? RouteId { get; set; }
    public string? TripId { get; set; }
    public string? StopId { get; set; }

    /// <summary>The moment of the position in the agency's time zone.</summary>
    public DateTime? Timestamp { get; set; }

    /// <summary>The vehicle runs a trip and reported within the last minutes.</summary>
    public bool IsActive { get; set; }

    public string VehicleLabel { get; set; } = string.Empty;
    public string? RouteType { get; set; }
    public int? CurrentStopSequence { get; set; }
    public string OccupancyStatus { get; set; } = string.Empty;
    public string CongestionLevel { get; set; } = string.Empty;
    public string CurrentStatus { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public DateOnly? TripStartDate { get; set; }
    public Location Location { get; set; } = new();
    public TripInfo? TripInfo { get; set; }
    public MTTripUpdate? TripUpdate { get; set; }
}
