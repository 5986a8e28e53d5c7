// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): a realtime stop time update with its scheduled stop.
namespace Prireto.Integration.GTFS.DataAccess.Domain;

public class StopTimeUpdateInfo
{
    public string TripId { get; set; } = string.Empty;
    public long TripPk { get; set; }
    public string JourneyId { get; set; } = string.Empty;
    public string StopId { get; set; } = string.Empty;
    public int StopSequence { get; set; }
    public string StopScheduleRelationship { get; set; } = string.Empty;

    /// <summary>The expected arrival in Unix seconds.</summary>
    public long? ExpectedArrivalTime { get; set; }

    /// <summary>The arrival delay in seconds.</summary>
    public int? ArrivalDelay { get; set; }

    /// <summary>The expected departure in Unix seconds.</summary>
    public long? ExpectedDepartureTime { get; set; }

    /// <summary>The departure delay in seconds.</summary>
    public int? DepartureDelay { get; set; }

    /// <summary>Seconds after the start of the service day.</summary>
    public int AimedArrivalSeconds { get; set; }

    /// <summary>Seconds after the start of the service day.</summary>
    public int AimedDepartureSeconds { get; set; }

    public double? ShapeDistTravelled { get; set; }
    public string StopName { get; set; } = string.Empty;
    public string TtsStopName { get; set; } = string.Empty;
    public double StopLatitude { get; set; }
    public double StopLongitude { get; set; }
    public string WheelchairBoarding { get; set; } = string.Empty;
    public string StopPlatformCode { get; set; } = string.Empty;
    public string StopPlatformName { get; set; } = string.Empty;
}
