/*
 * Holds a default device login, R1 and R5 slot numbers, a last-online check interval and a product
 * update switch.
 */
namespace Prireto.Evnolia.Domain.Settings;

public class VehicleInfoSettings
{
    public string DefaultUsername { get; set; } = string.Empty;
    public string DefaultPassword { get; set; } = string.Empty;
    public int R1Slot { get; set; }
    public int R5Slot { get; set; }
    public int RepeatCheckDeviceLastOnlineIntervalMin { get; set; }
    public bool DoesUpdateProducts { get; set; }
}
