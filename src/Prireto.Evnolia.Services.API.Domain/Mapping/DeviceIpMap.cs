using CsvHelper.Configuration;

namespace Prireto.Evnolia.Services.API.Domain.Mapping;

/// <summary>The columns of the device IP plan (device_ip_plan.csv), by header.</summary>
public sealed class DeviceIpMap : ClassMap<DeviceIp>
{
    public DeviceIpMap()
    {
        Map(m => m.Type).Name("Type");
        Map(m => m.Module).Name("Module");
        Map(m => m.Name).Name("Name");
        Map(m => m.IpAddress).Name("IpAddress", "IP Address");
    }
}
