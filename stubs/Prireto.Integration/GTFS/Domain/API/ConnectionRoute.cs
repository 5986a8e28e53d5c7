// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): a connection reachable from a stop.
namespace Prireto.Integration.GTFS.Domain.API;

public class ConnectionRoute
{
    public string AgencyId { get; set; } = string.Empty;
    public string AgencyName { get; set; } = string.Empty;
    public string RouteId { get; set; } = string.Empty;
    public string RouteShortName { get; set; } = string.Empty;
    public string RouteLongName { get; set; } = string.Empty;

    /// <summary>The GTFS route type code (see <see cref="Converters.RouteTypeConverter"/>).</summary>
    public int RouteType { get; set; }

    public string TripId { get; set; } = string.Empty;
    public string StopId { get; set; } = string.Empty;
    public int StopSequence { get; set; }
    public TimeOnly AimedArrivalTime { get; set; }
    public TimeOnly? ExpectedArrivalTime { get; set; }
    public int? ArrivalDelay { get; set; }
    public TimeOnly AimedDepartureTime { get; set; }
    public TimeOnly? ExpectedDepartureTime { get; set; }
    public int? DepartureDelay { get; set; }
}
