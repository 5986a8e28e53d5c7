namespace Prireto.Evnolia.Services.API.Domain;

/// <summary>How many vehicles and devices are online, on route and in a depot.</summary>
public class OperatingStatistics
{
    public int VehiclesTotal { get; set; }
    public int VehiclesOnline { get; set; }
    public int VehiclesOffLine { get; set; }
    public int VehiclesWithHeartbeat { get; set; }
    public int VehiclesOnRoute { get; set; }
    public int VehiclesInDepot { get; set; }
    public int DevicesOnline { get; set; }
    public int DevicesWithHeartbeat { get; set; }
}
