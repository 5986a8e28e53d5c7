// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the services of the import and cleanup tasks.
using System.Collections.Frozen;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain;
using TransitRealtime;

namespace Prireto.Integration.GTFS.DataAccess.Interfaces;

public interface IGtfsStaticImporter
{
    /// <summary>Replaces the stored static feed by <paramref name="feed"/>.</summary>
    Task ImportAsync(GtfsFeed feed);
}

public interface IGTFSRealTimeDataWriteServices
{
    /// <summary>Stores a realtime feed as it was received.</summary>
    Task AddFeedAsync(FeedMessage feed);
}

/// <summary>Replaces the parts of the realtime state; the realtime import sets the vehicles, trip updates, stops,
/// trip modifications and shapes, the alert import the entity selectors.</summary>
public interface IGtfsRealtimeStateWriter
{
    FrozenDictionary<string, MTVehiclePosition> VehiclePositions { set; }
    FrozenDictionary<string, MTTripUpdate> TripUpdatesByTrip { set; }
    FrozenDictionary<(string RouteId, string TripId), MTTripUpdate> TripUpdatesByRoute { set; }
    FrozenDictionary<(string Label, string TripId), MTTripUpdate> TripUpdatesByVehicleLabel { set; }
    FrozenDictionary<(long VehicleId, string TripId), MTTripUpdate> TripUpdatesByVehicleId { set; }
    FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByAgencyId { set; }
    FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByRouteId { set; }
    FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByTripId { set; }
    FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByStopId { set; }
    FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByRouteType { set; }
    FrozenDictionary<string, StopDto> Stops { set; }
    FrozenDictionary<string, TripModifications> TripModifications { set; }
    FrozenDictionary<string, ShapePoint[]> Shapes { set; }
}

public interface IGTFSDataCleanupServices
{
    /// <summary>Removes the realtime feeds received before <paramref name="before"/> (UTC); returns how many.</summary>
    Task<int> DeleteRealtimeFeedsBeforeAsync(DateTime before);
}
