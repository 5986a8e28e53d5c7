/*
 * A named display of a vehicle, with an optional source vehicle and its online check settings kept
 * as plain strings.
 */
namespace Prireto.Evnolia.DataAccess.Domain.Asset;

public class DisplayConfigurationDto
{
    public int Id { get; set; }
    public string VehicleId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? SourceVehicleId { get; set; }
    public string? OnlineCheckMechanisms { get; set; }
    public string? OnlineCheckMatch { get; set; }
}
