// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): a route of the static feed.
namespace Prireto.Integration.GTFS.DataAccess.Domain;

public class RouteDto
{
    public string Id { get; set; } = string.Empty;
    public string AgencyId { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string LongName { get; set; } = string.Empty;

    /// <summary>The long name after the lexicon rules.</summary>
    public string NormalizedLongName { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;
    public string Shortcut { get; set; } = string.Empty;

    /// <summary>The route type by name, one of <see cref="Entities.Enumerations.RouteType"/>.</summary>
    public string Type { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public string TextColor { get; set; } = string.Empty;
}
