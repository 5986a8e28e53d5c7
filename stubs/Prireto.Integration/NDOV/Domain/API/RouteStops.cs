// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): the stop and route lists of the read services.
// The services layer reads no member of RouteDestination and ConnectionRoute.
using Prireto.Common.DataAccess.Domain;
using Prireto.Common.DataAccess.Interfaces;

namespace Prireto.Integration.NDOV.Domain.API;

public class RouteDestination
{
}

public class ConnectionRoute
{
}

public class TripStopInfo : IStopWithProperties
{
    public string StopId { get; set; } = string.Empty;
    public IList<ObjectProperty> Properties { get; set; } = [];
}

public class StopByRoute : IStopWithProperties
{
    public string StopId { get; set; } = string.Empty;
    public IList<ObjectProperty> Properties { get; set; } = [];
}

public class ShapeJourneyStop
{
    public IList<ShapeJourneyStopStop> Stops { get; set; } = [];
}

public class ShapeJourneyStopStop : IStopWithProperties
{
    public string StopId { get; set; } = string.Empty;
    public IList<ObjectProperty> Properties { get; set; } = [];
}
