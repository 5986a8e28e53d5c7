// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): filtering service alerts.
using Prireto.Integration.GTFS.Domain.API;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

public static class ServiceAlertExtensions
{
    /// <summary>A filter on alerts: each given value must equal the alert's (ignoring case); empty values do not filter.</summary>
    public static Func<ServiceAlert, bool> CreatePredicate(string? routeId = null, string? tripId = null, string? stopId = null,
        string? agencyId = null, string? routeType = null, string? cause = null, string? effect = null) =>
        alert => Matches(routeId, alert.RouteId)
                 && Matches(tripId, alert.TripId)
                 && Matches(stopId, alert.StopId)
                 && Matches(agencyId, alert.AgencyId)
                 && Matches(routeType, alert.RouteType)
                 && Matches(cause, alert.Cause)
                 && Matches(effect, alert.Effect);

    private static bool Matches(string? filter, string? value) =>
        string.IsNullOrWhiteSpace(filter) || string.Equals(filter, value, StringComparison.OrdinalIgnoreCase);
}
