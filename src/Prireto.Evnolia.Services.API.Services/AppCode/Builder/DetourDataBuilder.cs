/*
 * Packs a detour for display, pairing the original route with the detour route and the two route
 * colours given at construction. The original route is rebuilt from stop coordinates, while the
 * detour route is taken as a ready-made coordinate list.
 */
using Prireto.Common.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Evnolia.Domain.AVMS;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Builder;

public class DetourDataBuilder
{
    private readonly string _id;
    private readonly string _originalRouteColor;
    private readonly string _detourRouteColor;

    public DetourDataBuilder(string id, string originalRouteColor, string detourRouteColor)
    {
        _id = id;
        _originalRouteColor = originalRouteColor;
        _detourRouteColor = detourRouteColor;
    }

    public DetourData Build(IList<StopMonitoringDto> original, IReadOnlyList<MTGeoCoordinate> detourRoute)
    {
        // The original route is only the chain of stop positions, in the order the rows arrive,
        // with latitude first; it does not follow the road geometry between stops.
        var originalRoutes = original.Select(x => new MTGeoCoordinate(x.StopLatitude, x.StopLongitude)).ToList();

        var detourData = new DetourData()
        {
            Id = _id,
            OriginalRouteColor = _originalRouteColor,
            DetourRouteColor = _detourRouteColor,
            OriginalRoute = originalRoutes,
            DetourRoute = detourRoute.ToList()
        };

        return detourData;
    }
}
