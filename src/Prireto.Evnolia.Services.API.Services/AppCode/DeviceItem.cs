/*
 * Holds one device's identifiers and builds a composite key from the operator key, the vehicle
 * number and the device id without its first four characters.
 */
namespace Prireto.Evnolia.Services.API.Services.AppCode;

internal class DeviceItem
{
    public string OperatorKey { get; set; } = string.Empty;
    public int Position { get; set; }
    public string VehicleId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceType { get; set; } = string.Empty;
    public string VehicleNo { get; set; } = string.Empty;

    public string BuildDeviceKey()
    {
        // Substring(4) needs a DeviceId of at least four characters, otherwise it throws; for
        // example "CAM-12" gives "12".
        string monitorSuffix = DeviceId.Substring(4);
        return $"{OperatorKey}-{VehicleNo}-{monitorSuffix}";
    }
}
