// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): the stop and route lists of the read services.
// The services layer reads no member of RouteDestination and ConnectionRoute.
namespace Prireto.Integration.NDOV.Domain.API;

public class RouteDestination
{
}

public class ConnectionRoute
{
}

public class TripStopInfo
{
    public string StopId { get; set; } = string.Empty;
}

public class StopByRoute
{
    public string StopId { get; set; } = string.Empty;
}

public class ShapeJourneyStop
{
    public IList<ShapeJourneyStopStop> Stops { get; set; } = [];
}

public class ShapeJourneyStopStop
{
    public string StopId { get; set; } = string.Empty;
}
