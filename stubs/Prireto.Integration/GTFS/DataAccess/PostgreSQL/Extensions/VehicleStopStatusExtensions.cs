// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): comparing vehicle stop statuses.
using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.Domain;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

public static class VehicleStopStatusExtensions
{
    /// <summary>
    /// True when the stored status (<c>INCOMING_AT</c>, <c>IncomingAt</c>, <c>IN_TRANSIT_TO</c>, <c>InTransitTo</c>, ...)
    /// is the given status (<c>Atstop</c> is <c>STOPPED_AT</c>), ignoring case and underscores; <c>IN_TRANSIT</c> also
    /// covers <c>IN_TRANSIT_TO</c>.
    /// </summary>
    public static bool IsVehicleStatusEqualsTo(this string? thisItem, MTVehicleStopStatus status)
    {
        if (string.IsNullOrWhiteSpace(thisItem))
        {
            return false;
        }

        var actual = Normalize(thisItem);
        var expected = Normalize(status.ToDescriptionString());
        return actual == expected || actual == expected + "to";
    }

    private static string Normalize(string value) => value.Replace("_", string.Empty).Trim().ToLowerInvariant();
}
