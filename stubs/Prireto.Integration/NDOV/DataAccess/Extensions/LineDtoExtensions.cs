// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): lines as routes.
using Prireto.Integration.NDOV.DataAccess.Domain;
using Prireto.Integration.NDOV.Domain.API;

namespace Prireto.Integration.NDOV.DataAccess.Extensions;

public static class LineDtoExtensions
{
    public static Route ToRoute(this LineDto thisItem) => new()
    {
        RouteId = thisItem.LinePlanningNumber,
        AgencyId = thisItem.DataOwnerCode,
        RouteShortName = thisItem.LinePublicNumber,
        RouteLongName = thisItem.LineName,
        RouteType = thisItem.TransportType,
        RouteColor = thisItem.LineColor,
        RouteTextColor = thisItem.LineTextColor
    };
}
