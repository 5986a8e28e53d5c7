// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): the system settings of a device's MCU.
namespace Prireto.Integration.MQTT.Domain.Mcu;

public class McuSystemSettings
{
    public string DpmSerial { get; set; } = string.Empty;
    public string McuFWVwersion { get; set; } = string.Empty;
    public string CpuSWversion { get; set; } = string.Empty;
    public string FpgaFWversion { get; set; } = string.Empty;
    public string WebserverVersion { get; set; } = string.Empty;
    public string CompanyId { get; set; } = string.Empty;
    public string LocationId { get; set; } = string.Empty;
    public string PositionId { get; set; } = string.Empty;
}
