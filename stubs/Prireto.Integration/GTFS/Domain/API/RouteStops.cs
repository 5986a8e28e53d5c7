// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the stop and route lists of the read services.
// The services layer reads StopId and fills Properties; the other members are what the API gives.
using Prireto.Common.DataAccess.Domain;
using Prireto.Common.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Domain;

namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>A destination of a route: a headsign of its trips in one direction.</summary>
public class RouteDestination
{
    public string RouteId { get; set; } = string.Empty;
    public int? DirectionId { get; set; }
    public string Headsign { get; set; } = string.Empty;
}

public class RouteShape
{
    public string RouteId { get; set; } = string.Empty;
    public string ShapeId { get; set; } = string.Empty;
    public ShapePoint[] Points { get; set; } = [];
}

public class TripStopInfo : IStopWithProperties
{
    public string StopId { get; set; } = string.Empty;
    public int StopSequence { get; set; }
    public string StopName { get; set; } = string.Empty;
    public IList<ObjectProperty> Properties { get; set; } = [];
}

/// <summary>A stop served by a route; <see cref="StopSequence"/> is its first place in the route's trips.</summary>
public class RouteStop : IStopWithProperties
{
    public string RouteId { get; set; } = string.Empty;
    public string StopId { get; set; } = string.Empty;
    public int StopSequence { get; set; }
    public string StopName { get; set; } = string.Empty;
    public IList<ObjectProperty> Properties { get; set; } = [];
}
