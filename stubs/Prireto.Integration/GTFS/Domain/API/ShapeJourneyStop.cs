// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the shape and stops of a vehicle's journey.
using Prireto.Common.DataAccess.Domain;
using Prireto.Common.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Domain;

namespace Prireto.Integration.GTFS.Domain.API;

public class ShapeJourneyStop
{
    public string? AgencyId { get; set; }
    public string TripId { get; set; } = string.Empty;
    public string VehicleLabel { get; set; } = string.Empty;
    public ShapePoint[] Shapes { get; set; } = [];
    public IList<ShapeJourneyStopStop> Stops { get; set; } = [];

    /// <summary>The shape of the detour when the journey runs with trip modifications.</summary>
    public ShapePoint[]? UpdatedShapes { get; set; }

    /// <summary>The stops the trip modifications replace.</summary>
    public IReadOnlyList<MTGeoCoordinate>? ModifiedStops { get; set; }
}

public class ShapeJourneyStopStop : IStopWithProperties
{
    public string StopId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Sequence { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public bool HasPassed { get; set; }

    /// <summary>The stop is not in the static schedule of the trip (a replacement stop).</summary>
    public bool IsAdded { get; set; }

    public IList<ObjectProperty> Properties { get; set; } = [];
}
