// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the realtime feed held in memory.
using System.Collections.Frozen;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain;
using TransitRealtime;

namespace Prireto.Integration.GTFS.DataAccess.Interfaces;

public interface IGtfsRealtimeStateReader
{
    FrozenDictionary<string, MTVehiclePosition> VehiclePositions { get; }

    FrozenDictionary<string, MTTripUpdate> TripUpdatesByTrip { get; }
    FrozenDictionary<(string RouteId, string TripId), MTTripUpdate> TripUpdatesByRoute { get; }
    FrozenDictionary<(string Label, string TripId), MTTripUpdate> TripUpdatesByVehicleLabel { get; }
    FrozenDictionary<(long VehicleId, string TripId), MTTripUpdate> TripUpdatesByVehicleId { get; }

    FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByAgencyId { get; }
    FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByRouteId { get; }
    FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByTripId { get; }
    FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByStopId { get; }
    FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByRouteType { get; }

    /// <summary>The stops the realtime feed adds (replacement stops).</summary>
    FrozenDictionary<string, StopDto> Stops { get; }

    FrozenDictionary<string, TripModifications> TripModifications { get; }

    /// <summary>The shapes the realtime feed adds (detours), by shape id.</summary>
    FrozenDictionary<string, ShapePoint[]> Shapes { get; }
}
