// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): transforming scheduled stops.
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain.API;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

public static class StopInfoExtensions
{
    /// <summary>The scheduled stop as a stop of the journey's shape.</summary>
    public static ShapeJourneyStopStop Transform(this StopInfo thisItem, StopDto stop, bool hasPassed, bool isAdded) => new()
    {
        StopId = stop.Id,
        Name = stop.ResolveStopName(),
        Sequence = thisItem.StopSequence,
        Latitude = stop.Latitude,
        Longitude = stop.Longitude,
        HasPassed = hasPassed,
        IsAdded = isAdded
    };
}
