namespace Prireto.Evnolia.Services.API.Domain.Asset;

/// <summary>A system configuration: how many products of each kind a vehicle of the configuration carries.</summary>
public class SystemConfiguration
{
    public int Id { get; set; }
    public int NumOfCameras { get; set; }
    public int NumOfDashCameras { get; set; }
    public int NumOf37InchMonitor { get; set; }
    public int NumOf29InchMonitor { get; set; }
    public int NumOf19InchMonitor { get; set; }
    public int NumOfDems { get; set; }
    public int NumOfWifiPassenger { get; set; }
    public int NumOfGateway { get; set; }
    public int NumOfVgh { get; set; }
}
