// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): an alert active for a vehicle.
namespace Prireto.Integration.GTFS.Domain.API;

public class ServiceAlert
{
    public string? AgencyId { get; set; }
    public string? RouteId { get; set; }
    public string? RouteType { get; set; }
    public string? TripId { get; set; }
    public string? StopId { get; set; }
    public DateTimeOffset? Start { get; set; }
    public DateTimeOffset? End { get; set; }
    public string Cause { get; set; } = string.Empty;
    public string Effect { get; set; } = string.Empty;
    public string HeaderText { get; set; } = string.Empty;
    public string DescriptionText { get; set; } = string.Empty;
}
