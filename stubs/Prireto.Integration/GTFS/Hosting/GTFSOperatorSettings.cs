// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the settings of the operator's feed.
namespace Prireto.Integration.GTFS.Hosting;

public class GTFSOperatorSettings
{
    /// <summary>The time zone of the operator (IANA or Windows id).</summary>
    public string TimeZoneInfo { get; set; } = string.Empty;
}
