// Stand-in for the maker's library Prireto.Integration.VDV (not served by any registry): a stop as the VDV service returns it.
namespace Prireto.Integration.VDV.Services.API.Domain;

public class VdvStop
{
    public string StopId { get; set; } = string.Empty;
    public string StopCode { get; set; } = string.Empty;
    public string StopName { get; set; } = string.Empty;
    public double StopLat { get; set; }
    public double StopLon { get; set; }
    public string ZoneId { get; set; } = string.Empty;
    public string ParentStation { get; set; } = string.Empty;
    public string PlatformCode { get; set; } = string.Empty;
}
