// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): names of static stops.
using Prireto.Integration.GTFS.DataAccess.Domain;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

public static class StopDtoExtensions
{
    /// <summary>The name after the lexicon rules, else the feed's name.</summary>
    public static string ResolveStopName(this StopDto thisItem) =>
        string.IsNullOrWhiteSpace(thisItem.NormalizedName) ? thisItem.Name : thisItem.NormalizedName;

    /// <summary>The platform of the stop as shown to passengers: its platform code, empty when it has none.</summary>
    public static string GetPlatformName(this StopDto thisItem) => thisItem.PlatformCode.Trim();
}
