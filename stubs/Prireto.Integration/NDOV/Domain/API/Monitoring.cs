// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): the monitoring of a vehicle's journey and next stops.
namespace Prireto.Integration.NDOV.Domain.API;

public record VehicleMonitoringConnection(
    string RouteId,
    string RouteColor,
    string DestinationName,
    string RouteName,
    string StopScheduleRelationship,
    DateTimeOffset? ExpectedArrivalDate,
    string StopId,
    string StopName,
    string CurrentStatus,
    string StopPlatformName,
    string VehicleTypeShortName,
    string TransportMode,
    double? RemainingDistance);

public record StopMonitoring(
    string StopId,
    string StopName,
    DateTimeOffset? ExpectedArrivalDate,
    bool IsCancelled,
    string CurrentStatus);
