// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): an agency of the static feed.
namespace Prireto.Integration.GTFS.DataAccess.Domain;

public class AgencyDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
