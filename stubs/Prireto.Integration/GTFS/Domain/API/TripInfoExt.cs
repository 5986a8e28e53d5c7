// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): a trip with its route and end stops.
namespace Prireto.Integration.GTFS.Domain.API;

public class TripInfoExt
{
    public string TripId { get; set; } = string.Empty;
    public string TripName { get; set; } = string.Empty;
    public string TripHeadsign { get; set; } = string.Empty;
    public int BlockId { get; set; }
    public int? BikesAllowed { get; set; }
    public string RouteId { get; set; } = string.Empty;
    public string AgencyId { get; set; } = string.Empty;
    public string RouteShortName { get; set; } = string.Empty;
    public string RouteLongName { get; set; } = string.Empty;
    public string RouteColor { get; set; } = string.Empty;
    public string RouteTextColor { get; set; } = string.Empty;
    public string RouteDescription { get; set; } = string.Empty;
    public int FirstStopSequence { get; set; }
    public string FirstStopId { get; set; } = string.Empty;
    public string FirstDepartureTime { get; set; } = string.Empty;
    public string FirstStopStopName { get; set; } = string.Empty;
    public int LastStopSequence { get; set; }
    public string LastStopId { get; set; } = string.Empty;
    public string LastArrivalTime { get; set; } = string.Empty;
    public string LastStopStopName { get; set; } = string.Empty;
}
