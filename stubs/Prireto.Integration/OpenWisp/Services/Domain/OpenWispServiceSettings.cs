// Stand-in for the maker's library Prireto.Integration.OpenWisp (not served by any registry): the OpenWisp service's settings.
namespace Prireto.Integration.OpenWisp.Services.Domain;

public class OpenWispServiceSettings
{
    public bool VehicleSyncEnabled { get; set; }
    public bool VehicleAssetTypeSyncEnabled { get; set; }
    public string DevicesUrl { get; set; } = string.Empty;
    public int RefreshIntervalSeconds { get; set; }
}
