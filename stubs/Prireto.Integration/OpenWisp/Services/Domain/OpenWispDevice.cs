// Stand-in for the maker's library Prireto.Integration.OpenWisp (not served by any registry): a device OpenWisp manages.
namespace Prireto.Integration.OpenWisp.Services.Domain;

public class OpenWispDevice
{
    /// <summary>The device name, e.g. "001-15-2624" (operator, vehicle number, device) or "003-1-2" for a monitor.</summary>
    public string Name { get; set; } = string.Empty;
    public bool IsOnline { get; set; }
}
