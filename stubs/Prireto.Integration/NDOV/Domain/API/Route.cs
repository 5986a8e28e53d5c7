// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): a line as a route.
namespace Prireto.Integration.NDOV.Domain.API;

public class Route
{
    /// <summary>The line planning number.</summary>
    public string RouteId { get; set; } = string.Empty;

    public string AgencyId { get; set; } = string.Empty;
    public string RouteShortName { get; set; } = string.Empty;
    public string RouteLongName { get; set; } = string.Empty;
    public string RouteType { get; set; } = string.Empty;
    public string RouteColor { get; set; } = string.Empty;
    public string RouteTextColor { get; set; } = string.Empty;
}
