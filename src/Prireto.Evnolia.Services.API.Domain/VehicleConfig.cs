namespace Prireto.Evnolia.Services.API.Domain;

/// <summary>A line of the vehicle configuration file (bus_config.csv).</summary>
public class VehicleConfig
{
    public string VehicleId { get; set; } = string.Empty;
    public int NumOfMonitor { get; set; }
    public int NumOfCam { get; set; }
    public int NumOfDashCam { get; set; }
}
