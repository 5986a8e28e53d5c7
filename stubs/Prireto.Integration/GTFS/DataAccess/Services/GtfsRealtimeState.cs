// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the realtime feed held in memory.
using System.Collections.Frozen;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.Domain;
using TransitRealtime;

namespace Prireto.Integration.GTFS.DataAccess.Services;

/// <summary>The last imported realtime feed; every dictionary is empty until the realtime import replaces it.</summary>
public class GtfsRealtimeState : IGtfsRealtimeStateReader, IGtfsRealtimeStateWriter
{
    public FrozenDictionary<string, MTVehiclePosition> VehiclePositions { get; set; } = FrozenDictionary<string, MTVehiclePosition>.Empty;
    public FrozenDictionary<string, MTTripUpdate> TripUpdatesByTrip { get; set; } = FrozenDictionary<string, MTTripUpdate>.Empty;
    public FrozenDictionary<(string RouteId, string TripId), MTTripUpdate> TripUpdatesByRoute { get; set; } = FrozenDictionary<(string RouteId, string TripId), MTTripUpdate>.Empty;
    public FrozenDictionary<(string Label, string TripId), MTTripUpdate> TripUpdatesByVehicleLabel { get; set; } = FrozenDictionary<(string Label, string TripId), MTTripUpdate>.Empty;
    public FrozenDictionary<(long VehicleId, string TripId), MTTripUpdate> TripUpdatesByVehicleId { get; set; } = FrozenDictionary<(long VehicleId, string TripId), MTTripUpdate>.Empty;
    public FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByAgencyId { get; set; } = FrozenDictionary<string, MTEntitySelector[]>.Empty;
    public FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByRouteId { get; set; } = FrozenDictionary<string, MTEntitySelector[]>.Empty;
    public FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByTripId { get; set; } = FrozenDictionary<string, MTEntitySelector[]>.Empty;
    public FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByStopId { get; set; } = FrozenDictionary<string, MTEntitySelector[]>.Empty;
    public FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByRouteType { get; set; } = FrozenDictionary<string, MTEntitySelector[]>.Empty;
    public FrozenDictionary<string, StopDto> Stops { get; set; } = FrozenDictionary<string, StopDto>.Empty;
    public FrozenDictionary<string, TripModifications> TripModifications { get; set; } = FrozenDictionary<string, TripModifications>.Empty;
    public FrozenDictionary<string, ShapePoint[]> Shapes { get; set; } = FrozenDictionary<string, ShapePoint[]>.Empty;
}
