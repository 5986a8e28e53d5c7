// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): a trip of the static feed.
namespace Prireto.Integration.GTFS.DataAccess.Domain;

public class TripDto
{
    public long TripPk { get; set; }
    public string Id { get; set; } = string.Empty;
    public string ServiceId { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Headsign { get; set; } = string.Empty;

    /// <summary>The headsign after the lexicon rules.</summary>
    public string NormalizedHeadsign { get; set; } = string.Empty;

    /// <summary>The direction_id as text.</summary>
    public string Direction { get; set; } = string.Empty;

    public int? BlockId { get; set; }
    public string? ShapeId { get; set; }
    public int? BikesAllowed { get; set; }
}
