// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): a stop of the static feed.
namespace Prireto.Integration.GTFS.DataAccess.Domain;

public class StopDto
{
    public long StopPk { get; set; }
    public string Id { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    /// <summary>The name after the lexicon rules; empty when no rule applies.</summary>
    public string NormalizedName { get; set; } = string.Empty;

    public string NormalizedTtsName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string Zone { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public int? LocationType { get; set; }
    public string ParentStation { get; set; } = string.Empty;
    public string Timezone { get; set; } = string.Empty;
    public string WheelchairBoarding { get; set; } = string.Empty;
    public string LevelId { get; set; } = string.Empty;
    public string PlatformCode { get; set; } = string.Empty;
}
