// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): the stop and route lists of the read services.
// The services layer reads StopId and fills Properties; the other members are what the API gives.
using Prireto.Common.DataAccess.Domain;
using Prireto.Common.DataAccess.Interfaces;

namespace Prireto.Integration.NDOV.Domain.API;

/// <summary>A destination of the journeys of a line.</summary>
public class RouteDestination
{
    public string RouteId { get; set; } = string.Empty;
    public string DestCode { get; set; } = string.Empty;
    public string DestinationName { get; set; } = string.Empty;
}

/// <summary>The first departure of another line and destination from a stop.</summary>
public class ConnectionRoute
{
    public string AgencyId { get; set; } = string.Empty;
    public string RouteId { get; set; } = string.Empty;
    public string RouteShortName { get; set; } = string.Empty;
    public string DestinationName { get; set; } = string.Empty;
    public string TripId { get; set; } = string.Empty;
    public string StopId { get; set; } = string.Empty;

    /// <summary>The time after the start of the operating day.</summary>
    public TimeSpan AimedDepartureTime { get; set; }
}

public class TripStopInfo : IStopWithProperties
{
    public string StopId { get; set; } = string.Empty;
    public int StopSequence { get; set; }
    public string StopName { get; set; } = string.Empty;
    public IList<ObjectProperty> Properties { get; set; } = [];
}

/// <summary>A stop served by a line; <see cref="StopSequence"/> is its first place in the line's journeys.</summary>
public class StopByRoute : IStopWithProperties
{
    public string RouteId { get; set; } = string.Empty;
    public string StopId { get; set; } = string.Empty;
    public int StopSequence { get; set; }
    public string StopName { get; set; } = string.Empty;
    public IList<ObjectProperty> Properties { get; set; } = [];
}

public class ShapeJourneyStop
{
    public string TripId { get; set; } = string.Empty;
    public string VehicleLabel { get; set; } = string.Empty;
    public IList<ShapeJourneyStopStop> Stops { get; set; } = [];
}

public class ShapeJourneyStopStop : IStopWithProperties
{
    public string StopId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Sequence { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public bool HasPassed { get; set; }
    public IList<ObjectProperty> Properties { get; set; } = [];
}
