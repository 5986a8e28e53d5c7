// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the stop and route lists of the read services.
// The services layer reads no member of RouteDestination and RouteShape.
namespace Prireto.Integration.GTFS.Domain.API;

public class RouteDestination
{
}

public class RouteShape
{
}

public class TripStopInfo
{
    public string StopId { get; set; } = string.Empty;
}

public class RouteStop
{
    public string StopId { get; set; } = string.Empty;
}
