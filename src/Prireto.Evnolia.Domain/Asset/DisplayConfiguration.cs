/*
 * Models configured vehicle displays and groups them by vehicle id.
 */
namespace Prireto.Evnolia.Domain.Asset;

/// <summary>A display (monitor) of a vehicle as configured.</summary>
public class DisplayConfiguration
{
    public string VehicleId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, and a DateTime without offset, unlike the DateTimeOffset timestamps of the AVMS
    /// types.
    /// </summary>
    public DateTime? LastOnline { get; set; }
}

public class DisplayConfigurationGroup
{
    public string VehicleId { get; set; } = string.Empty;
    public List<DisplayConfiguration> Data { get; set; } = [];
}
