// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): reading a device's CPU and MCU over MQTT.
using Prireto.Common.Core;
using Prireto.Integration.MQTT.Domain.Cpu;
using Prireto.Integration.MQTT.Domain.Mcu;
using Prireto.Integration.MQTT.Interfaces;

namespace Prireto.Integration.MQTT.Services;

/// <summary>Asks the CPU at <c>{base address}/cpu</c> for its installed applications (<c>application_info</c>).</summary>
public class MqttCpuManagementServices : IMqttCpuManagementServices
{
    private readonly IMqttCommandResponseServices _commandResponseServices;

    public MqttCpuManagementServices(IMqttCommandResponseServices commandResponseServices)
    {
        _commandResponseServices = commandResponseServices;
    }

    public Response<CpuApplicationInfo> GetApplicationInfo(string baseAddress) =>
        _commandResponseServices.Execute<CpuApplicationInfo>($"{baseAddress}/cpu", "application_info");
}

/// <summary>Asks the MCU at <c>{base address}/mcu</c> for its system settings (<c>system_settings</c>).</summary>
public class MqttMcuManagementServices : IMqttMcuManagementServices
{
    private readonly IMqttCommandResponseServices _commandResponseServices;

    public MqttMcuManagementServices(IMqttCommandResponseServices commandResponseServices)
    {
        _commandResponseServices = commandResponseServices;
    }

    public Response<McuSystemSettings> GetMcuConfiguration(string baseAddress) =>
        _commandResponseServices.Execute<McuSystemSettings>($"{baseAddress}/mcu", "system_settings");
}
