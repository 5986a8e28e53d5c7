// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): a monitored stop as NDOV (KV6/KV8) reports it.
namespace Prireto.Integration.NDOV.Domain.API;

public class RawStopMonitoring
{
    public string StopId { get; set; } = string.Empty;
    public int StopSequence { get; set; }
    public string StopName { get; set; } = string.Empty;
    public string StopPlatformName { get; set; } = string.Empty;
    public double StopLatitude { get; set; }
    public double StopLongitude { get; set; }
    public string StopScheduleRelationship { get; set; } = string.Empty;
    public bool IsCancelled { get; set; }

    public string RouteId { get; set; } = string.Empty;
    public string RouteName { get; set; } = string.Empty;
    public string RouteColor { get; set; } = string.Empty;
    public string RouteType { get; set; } = string.Empty;
    public string TripId { get; set; } = string.Empty;
    public string TripHeadsign { get; set; } = string.Empty;
    public string PatternId { get; set; } = string.Empty;
    public string BlockId { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
    public string VehicleTypeShortName { get; set; } = string.Empty;
    public string TransportMode { get; set; } = string.Empty;

    public string OriginStopName { get; set; } = string.Empty;
    public DateTimeOffset OriginDepartureDate { get; set; }
    public string DestinationName { get; set; } = string.Empty;
    public string DestinationStopName { get; set; } = string.Empty;
    public DateTimeOffset DestinationArrivalDate { get; set; }

    public DateTimeOffset AimedArrivalDate { get; set; }
    public DateTimeOffset AimedDepartureDate { get; set; }
    public DateTimeOffset? ExpectedArrivalDate { get; set; }
    public DateTimeOffset? ExpectedDepartureDate { get; set; }

    /// <summary>The arrival delay in seconds.</summary>
    public int? ArrivalDelay { get; set; }

    public string VehicleLabel { get; set; } = string.Empty;
    public double? PositionLatitude { get; set; }
    public double? PositionLongitude { get; set; }
    public double PositionSpeed { get; set; }
    public string? CurrentStatus { get; set; }
    public double? ShapeDistTraveled { get; set; }
    public double? RemainingDistance { get; set; }
    public DateTimeOffset RecordedAt { get; set; }
    public string Version { get; set; } = string.Empty;
}
