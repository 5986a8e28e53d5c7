// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): the applications installed on a CPU.
namespace Prireto.Integration.MQTT.Domain.Cpu;

public class CpuApplicationInfo
{
    public IList<CpuApplication> Applications { get; set; } = [];
}

public class CpuApplication
{
    public string Name { get; set; } = string.Empty;
    public IList<string> Versions { get; set; } = [];
    public string Location { get; set; } = string.Empty;
}
