// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): a scheduled stop of a trip.
namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>A row of stop_times.txt; the times are seconds after the start of the service day.</summary>
public readonly record struct StopInfo
{
    public long StopPk { get; init; }
    public int StopSequence { get; init; }
    public int ArrivalSeconds { get; init; }
    public int DepartureSeconds { get; init; }
    public double? ShapeDistTravelled { get; init; }
}
