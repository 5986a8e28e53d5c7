// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the stop and route lists of the read services.
// The services layer reads no member of RouteDestination and RouteShape.
using Prireto.Common.DataAccess.Domain;
using Prireto.Common.DataAccess.Interfaces;

namespace Prireto.Integration.GTFS.Domain.API;

public class RouteDestination
{
}

public class RouteShape
{
}

public class TripStopInfo : IStopWithProperties
{
    public string StopId { get; set; } = string.Empty;
    public IList<ObjectProperty> Properties { get; set; } = [];
}

public class RouteStop : IStopWithProperties
{
    public string StopId { get; set; } = string.Empty;
    public IList<ObjectProperty> Properties { get; set; } = [];
}
