// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): route type names to GTFS codes.
using System.Globalization;
using Prireto.Integration.GTFS.Entities.Enumerations;

namespace Prireto.Integration.GTFS.Converters;

public static class RouteTypeConverter
{
    /// <summary>The GTFS route type code of a route type given by name (<c>Tram</c>, <c>Bus</c>, ...) or by code; -1 when unknown.</summary>
    public static int From(string? routeType)
    {
        if (string.IsNullOrWhiteSpace(routeType))
        {
            return -1;
        }

        if (int.TryParse(routeType, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
        {
            return code;
        }

        return Enum.TryParse<RouteType>(routeType.Trim(), ignoreCase: true, out var parsed) ? (int)parsed : -1;
    }
}
