/*
 * Holds a single vehicle number, which defaults to an empty string.
 */
namespace Prireto.Evnolia.Services.API.Domain;

public class DeviceFilterSetting
{
    public string VehicleNumber { get; set; } = string.Empty;
}
