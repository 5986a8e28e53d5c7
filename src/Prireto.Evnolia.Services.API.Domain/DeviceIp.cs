namespace Prireto.Evnolia.Services.API.Domain;

/// <summary>A line of the device IP plan (device_ip_plan.csv).</summary>
public class DeviceIp
{
    public string Type { get; set; } = string.Empty;
    public string Module { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
}
