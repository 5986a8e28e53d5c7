// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): copying and transforming monitored stops.
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain.API;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

public static class StopMonitoringDtoExtensions
{
    /// <summary>
    /// A copy holding the journey-wide fields (agency, route, trip, vehicle, origin and destination); the fields of
    /// the stop itself and its times are left at their defaults.
    /// </summary>
    public static StopMonitoringDto CreateBaseClone(this StopMonitoringDto thisItem) => new()
    {
        AgencyId = thisItem.AgencyId,
        RouteId = thisItem.RouteId,
        RouteShortName = thisItem.RouteShortName,
        RouteLongName = thisItem.RouteLongName,
        RouteDescription = thisItem.RouteDescription,
        RouteShortcut = thisItem.RouteShortcut,
        RouteType = thisItem.RouteType,
        RouteColor = thisItem.RouteColor,
        RouteTextColor = thisItem.RouteTextColor,
        TripId = thisItem.TripId,
        TripScheduleRelationship = thisItem.TripScheduleRelationship,
        TripHeadsign = thisItem.TripHeadsign,
        TripDirectionId = thisItem.TripDirectionId,
        DirectionId = thisItem.DirectionId,
        BlockId = thisItem.BlockId,
        ShapeId = thisItem.ShapeId,
        BikesAllowed = thisItem.BikesAllowed,
        JourneyId = thisItem.JourneyId,
        OriginStopId = thisItem.OriginStopId,
        OriginStopName = thisItem.OriginStopName,
        OriginDepartureDate = thisItem.OriginDepartureDate,
        DestinationStopId = thisItem.DestinationStopId,
        DestinationStopName = thisItem.DestinationStopName,
        DestinationArrivalDate = thisItem.DestinationArrivalDate,
        VehicleLabel = thisItem.VehicleLabel,
        PositionLatitude = thisItem.PositionLatitude,
        PositionLongitude = thisItem.PositionLongitude,
        PositionBearing = thisItem.PositionBearing,
        PositionSpeed = thisItem.PositionSpeed,
        CongestionLevel = thisItem.CongestionLevel,
        OccupancyStatus = thisItem.OccupancyStatus,
        CurrentStopSequence = thisItem.CurrentStopSequence,
        CurrentStatus = thisItem.CurrentStatus,
        RecordedAt = thisItem.RecordedAt,
        Version = thisItem.Version
    };

    /// <summary>The stop as a stop of the journey's shape.</summary>
    public static ShapeJourneyStopStop Transform(this StopMonitoringDto thisItem) => new()
    {
        StopId = thisItem.StopId,
        Name = thisItem.StopName,
        Sequence = thisItem.StopSequence,
        Latitude = thisItem.StopLatitude,
        Longitude = thisItem.StopLongitude,
        HasPassed = thisItem.IsPassed,
        IsAdded = thisItem.IsReplacement
    };
}
