// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): reading a device's CPU and MCU over MQTT.
using Prireto.Common.Core;
using Prireto.Integration.MQTT.Domain.Cpu;
using Prireto.Integration.MQTT.Domain.Mcu;

namespace Prireto.Integration.MQTT.Interfaces;

public interface IMqttCpuManagementServices
{
    Response<CpuApplicationInfo> GetApplicationInfo(string baseAddress);
}

public interface IMqttMcuManagementServices
{
    Response<McuSystemSettings> GetMcuConfiguration(string baseAddress);
}
