namespace Prireto.Evnolia.Services.API.Domain.Reporting;

/// <summary>A trip of the static GTFS with its route and its first and last stop.</summary>
public class TripInfoExt
{
    public string TripId { get; set; } = string.Empty;
    public string? TripName { get; set; }
    public string? TripHeadsign { get; set; }
    public int BikesAllowed { get; set; }
    public int BlockId { get; set; }
    public string AgencyId { get; set; } = string.Empty;
    public string RouteId { get; set; } = string.Empty;
    public string? RouteShortName { get; set; }
    public string? RouteLongName { get; set; }
    public string? RouteDescription { get; set; }
    public string? RouteColor { get; set; }
    public string? RouteTextColor { get; set; }
    public int FirstStopSequence { get; set; }
    public string FirstStopId { get; set; } = string.Empty;
    public string FirstStopStopName { get; set; } = string.Empty;
    public string FirstDepartureTime { get; set; } = string.Empty;
    public int LastStopSequence { get; set; }
    public string LastStopId { get; set; } = string.Empty;
    public string LastStopStopName { get; set; } = string.Empty;
    public string LastArrivalTime { get; set; } = string.Empty;
}
