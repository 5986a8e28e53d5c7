// Stand-in for the maker's library Prireto.Integration.OpenWisp (not served by any registry): the devices of the last OpenWisp snapshot.
using Prireto.Integration.OpenWisp.Services.Domain;

namespace Prireto.Integration.OpenWisp.Services.API.Domain;

public class OpenWispDeviceListResult
{
    public IList<OpenWispDevice> Devices { get; set; } = [];
    public bool IsStale { get; set; }
    public DateTime? LastCheckedUtc { get; set; }
    public int Count => Devices.Count;
}
