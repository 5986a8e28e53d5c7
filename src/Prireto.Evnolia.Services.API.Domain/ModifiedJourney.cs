using Prireto.Integration.GTFS.DataAccess.Domain;
using TransitRealtime;

namespace Prireto.Evnolia.Services.API.Domain;

/// <summary>A trip changed by GTFS-RT trip modifications, with its stops after the modifications.</summary>
public class ModifiedJourney
{
    public TripInfo TripInfo { get; set; } = null!;
    public TripModifications TripModifications { get; set; } = null!;
    public IReadOnlyList<JourneyStop> Stops { get; set; } = [];
    public ShapePoint[] Shapes { get; set; } = [];
}
