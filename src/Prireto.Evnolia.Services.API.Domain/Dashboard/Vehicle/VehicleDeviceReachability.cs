namespace Prireto.Evnolia.Services.API.Domain.Dashboard.Vehicle;

/// <summary>Whether the R1 and R5 of a vehicle can be reached, and on which addresses.</summary>
public class VehicleDeviceReachability
{
    public string VehicleNo { get; set; } = string.Empty;
    public string VehicleName { get; set; } = string.Empty;
    /// <summary>
    /// Each online flag goes with the address property after it; addresses default to empty.
    /// </summary>
    public bool IsOnlineR1 { get; set; }
    public string R1IPAddress { get; set; } = string.Empty;
    public bool IsOnlineR5 { get; set; }
    public string R5IPAddress { get; set; } = string.Empty;
}
