/*
 * Pairs an original route and a detour route, each a coordinate list with its own color string;
 * both lists start empty.
 */
using Prireto.Common.DataAccess.Domain;

namespace Prireto.Evnolia.Domain.AVMS;

public class DetourData
{
    public string Id { get; set; } = string.Empty;
    public string OriginalRouteColor { get; set; } = string.Empty;
    public string DetourRouteColor { get; set; } = string.Empty;
    public List<MTGeoCoordinate> OriginalRoute { get; set; } = [];
    public List<MTGeoCoordinate> DetourRoute { get; set; } = [];
}
