// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): a stop as the API gives it.
// The fields of GTFS stops.txt.
namespace Prireto.Integration.GTFS.Domain.API;

public class Stop
{
    public string StopId { get; set; } = string.Empty;
    public string StopCode { get; set; } = string.Empty;
    public string StopName { get; set; } = string.Empty;

    /// <summary>The name as the feed gives it, before the lexicon rules replaced parts of it (StopName is the replaced one).</summary>
    public string OriginalStopName { get; set; } = string.Empty;

    public string StopDesc { get; set; } = string.Empty;
    public double StopLat { get; set; }
    public double StopLon { get; set; }
    public string ZoneId { get; set; } = string.Empty;
    public string StopUrl { get; set; } = string.Empty;
    public int? LocationType { get; set; }
    public string ParentStation { get; set; } = string.Empty;
    public string StopTimezone { get; set; } = string.Empty;
    public int WheelchairBoarding { get; set; }
    public string LevelId { get; set; } = string.Empty;
    public string PlatformCode { get; set; } = string.Empty;
}
