namespace Prireto.Evnolia.Services.API.Domain;

/// <summary>A device of a vehicle reached on an IP address.</summary>
public class VehicleIp
{
    public string VehicleId { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
}
