// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): a device built into a vehicle (router, computer, monitor, camera).
namespace Prireto.Integration.Odoo.API.Domain.Vehicle;

public class ConnectedDevice
{
    public string Id { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public bool IsMonitor { get; set; }
    public string DeviceType { get; set; } = string.Empty;
    public int Position { get; set; }
    public string DeviceIdentifier { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public string DpmSerialNo { get; set; } = string.Empty;
    public string SerialNo { get; set; } = string.Empty;
    public string ScreenSize { get; set; } = string.Empty;
    public string Resolution { get; set; } = string.Empty;
}
