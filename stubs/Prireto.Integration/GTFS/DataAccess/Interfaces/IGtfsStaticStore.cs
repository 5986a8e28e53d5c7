// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the static feed held in memory.
using System.Collections.Frozen;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain;

namespace Prireto.Integration.GTFS.DataAccess.Interfaces;

public interface IGtfsStaticStore
{
    FrozenDictionary<string, AgencyDto> AgenciesById { get; }
    FrozenDictionary<string, TimeZoneInfo> TimeZoneInfoByAgencyId { get; }
    FrozenDictionary<string, RouteDto> RoutesById { get; }
    FrozenDictionary<long, StopDto> StopsByPk { get; }
    FrozenDictionary<string, StopDto> StopsById { get; }
    FrozenDictionary<string, TripDto> TripsById { get; }
    FrozenDictionary<long, TripInfo> TripInfoByTripPk { get; }
    FrozenDictionary<string, TripInfo[]> TripInfoByRouteId { get; }

    /// <summary>The scheduled stops of each trip, ordered by stop sequence.</summary>
    FrozenDictionary<long, StopInfo[]> StopInfoByTripPk { get; }

    FrozenDictionary<long, ShapePoint[]> ShapesByTripPk { get; }
    FrozenDictionary<long, ScheduledDeparture[]> ScheduledDeparturesByStopPk { get; }
    FrozenDictionary<string, TransferDto[]> TransfersByFromStopId { get; }

    FrozenDictionary<string, string> StopIdByNdovStopCode { get; }
    FrozenDictionary<string, IReadOnlyList<string>> NdovStopCodesByStopId { get; }
    FrozenDictionary<string, string> NdovPlanningNumberByRouteId { get; }
    FrozenDictionary<string, IReadOnlyList<string>> RouteIdsByNdovPlanningNumber { get; }

    bool IsServiceActiveOnDate(string serviceId, DateOnly date);

    /// <summary>The distance in meters from the vehicle, <paramref name="vehicleDistance"/> along the shape, to the stop.</summary>
    double? GetDistanceToStop(string stopId, double? shapeDistTravelled, ShapePoint[] shape, double vehicleDistance);

    /// <summary>The ids of the active routes of an NDOV line (planning number).</summary>
    Task<IList<string>> GetActiveRouteIdsForLineAsync(string lineId);

    /// <summary>Completes once the store holds a static feed.</summary>
    Task WaitUntilReadyAsync();

    /// <summary>Claims the refresh; false while another refresh runs.</summary>
    bool TryStartRefresh();

    Task RefreshAsync(IReadOnlyList<LexiconRule> rules, bool hasNdovInfo);

    Task UpdateRoutesAsync(IReadOnlyList<LexiconRule> rules, bool hasNdovInfo);

    Task UpdateStopsAsync(IReadOnlyList<LexiconRule> rules, bool hasNdovInfo);
}
