using CsvHelper.Configuration;

namespace Prireto.Evnolia.Services.API.Domain.Mapping;

/// <summary>The columns of the bus configuration file (bus_config.csv), by header.</summary>
public sealed class VehicleConfigMap : ClassMap<VehicleConfig>
{
    public VehicleConfigMap()
    {
        Map(m => m.VehicleId).Name("VehicleId", "Vehicle ID");
        Map(m => m.NumOfMonitor).Name("NumOfMonitor").Default(0);
        Map(m => m.NumOfCam).Name("NumOfCam").Default(0);
        Map(m => m.NumOfDashCam).Name("NumOfDashCam").Default(0);
    }
}
