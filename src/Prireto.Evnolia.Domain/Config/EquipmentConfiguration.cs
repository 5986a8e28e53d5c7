/*
 * EquipmentConfiguration carries a device's serial number, version strings, company, location and
 * position ids, and a list of installed software. EquipmentConfigurationUpdateResponse reports,
 * for one device address and serial number, whether an update worked and with what message.
 */
namespace Prireto.Evnolia.Domain.Config;

/// <summary>The configuration read from a device: its MCU settings and installed software.</summary>
public class EquipmentConfiguration
{
    /// <summary>
    /// No parameterless constructor exists, so every instance starts with a serial number, though
    /// the setter can still change it later.
    /// </summary>
    public EquipmentConfiguration(string serialNo)
    {
        SerialNo = serialNo;
    }

    public string SerialNo { get; set; }
    public string BaseAddress { get; set; } = string.Empty;
    public string? DpmSerialNo { get; set; }
    public string? McuFWVwersion { get; set; }
    public string? CpuSWversion { get; set; }
    public string? FpgaFWversion { get; set; }
    public string? WebserverVersion { get; set; }
    public string? CompanyId { get; set; }
    public string? LocationId { get; set; }
    public string? PositionId { get; set; }
    public IList<InstalledSoftware> InstalledSoftware { get; set; } = [];
}

public class InstalledSoftware
{
    public string DeployedName { get; set; } = string.Empty;
    public string DeployedVersion { get; set; } = string.Empty;
    public string DeployedVersions { get; set; } = string.Empty;
    public string? DeployedLocation { get; set; }
}

public class EquipmentConfigurationUpdateResponse
{
    public string Address { get; set; } = string.Empty;
    public string SerialNo { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}
