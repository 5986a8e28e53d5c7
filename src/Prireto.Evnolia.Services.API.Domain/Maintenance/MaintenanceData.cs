namespace Prireto.Evnolia.Services.API.Domain.Maintenance;

/// <summary>The last known status of a unit of a vehicle, as cached for the maintenance dashboard.</summary>
public class MaintenanceData
{
    public string VehicleId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Status { get; set; }
    public string? XStatus { get; set; }
    public DateTime? LastUpdate { get; set; }
}
