// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): a trip with its route and end stops.
namespace Prireto.Integration.GTFS.DataAccess.Domain;

public class TripInfo
{
    public TripDto Trip { get; set; } = new();
    public RouteDto Route { get; set; } = new();
    public long FirstStopPk { get; set; }
    public int FirstStopSequence { get; set; }
    public int FirstDepartureSeconds { get; set; }
    public TimeSpan FirstDepartureTime { get; set; }
    public long LastStopPk { get; set; }
    public int LastStopSequence { get; set; }
    public int LastArrivalSeconds { get; set; }
    public TimeSpan LastArrivalTime { get; set; }
}
