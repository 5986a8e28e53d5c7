// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): a monitored stop of a vehicle's journey.
// One stop with its planned and expected times.
namespace Prireto.Integration.GTFS.DataAccess.Domain;

public class StopMonitoringDto
{
    public string StopId { get; set; } = string.Empty;
    public int StopSequence { get; set; }
    public string StopName { get; set; } = string.Empty;
    public string TtsStopName { get; set; } = string.Empty;
    public string StopPlatformCode { get; set; } = string.Empty;
    public string StopPlatformName { get; set; } = string.Empty;
    public double StopLatitude { get; set; }
    public double StopLongitude { get; set; }
    public string StopScheduleRelationship { get; set; } = string.Empty;
    public string WheelchairBoarding { get; set; } = string.Empty;

    public string? AgencyId { get; set; }
    public string RouteId { get; set; } = string.Empty;
    public string RouteShortName { get; set; } = string.Empty;
    public string RouteLongName { get; set; } = string.Empty;
    public string RouteDescription { get; set; } = string.Empty;
    public string RouteShortcut { get; set; } = string.Empty;
    public string RouteType { get; set; } = string.Empty;
    public string RouteColor { get; set; } = string.Empty;
    public string RouteTextColor { get; set; } = string.Empty;

    public string TripId { get; set; } = string.Empty;
    public string TripScheduleRelationship { get; set; } = string.Empty;
    public string TripHeadsign { get; set; } = string.Empty;
    public int TripDirectionId { get; set; }
    public int DirectionId { get; set; }
    public int? BlockId { get; set; }
    public string? ShapeId { get; set; }
    public int? BikesAllowed { get; set; }
    public string JourneyId { get; set; } = string.Empty;

    public DateTimeOffset AimedArrivalDate { get; set; }
    public DateTimeOffset AimedDepartureDate { get; set; }
    public int AimedArrivalSeconds { get; set; }
    public DateTimeOffset? ExpectedArrivalDate { get; set; }
    public DateTimeOffset? ExpectedDepartureDate { get; set; }
    public int? ArrivalDelay { get; set; }
    public int? DepartureDelay { get; set; }

    /// <summary>Minutes until the expected arrival.</summary>
    public int? ArrivalMin { get; set; }

    public string OriginStopId { get; set; } = string.Empty;
    public string OriginStopName { get; set; } = string.Empty;
    public DateTimeOffset OriginDepartureDate { get; set; }
    public string DestinationStopId { get; set; } = string.Empty;
    public string DestinationStopName { get; set; } = string.Empty;
    public DateTimeOffset DestinationArrivalDate { get; set; }

    public string VehicleLabel { get; set; } = string.Empty;
    public double PositionLatitude { get; set; }
    public double PositionLongitude { get; set; }
    public double PositionBearing { get; set; }
    public double PositionSpeed { get; set; }
    public string CongestionLevel { get; set; } = string.Empty;
    public string OccupancyStatus { get; set; } = string.Empty;
    public int CurrentStopSequence { get; set; }
    public string CurrentStatus { get; set; } = string.Empty;
    public double? ShapeDistTravelled { get; set; }
    public double? RemainingDistance { get; set; }
    public DateTimeOffset RecordedAt { get; set; }
    public string Version { get; set; } = string.Empty;

    public bool IsPassed { get; set; }
    public bool IsDetour { get; set; }
    public bool IsReplacement { get; set; }
    public bool IsRealtime { get; set; }

    /// <summary>For a replacement stop: seconds from the reference stop to this stop.</summary>
    public int? TravelTimeToStop { get; set; }

    /// <summary>For a replacement stop: the stop sequence its travel time counts from.</summary>
    public int? ReferenceStopSequence { get; set; }
}
