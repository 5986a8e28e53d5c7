// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): the topic address of a device's CPU.
using Prireto.Integration.MQTT.Interfaces;

namespace Prireto.Integration.MQTT.Domain.Cpu;

/// <summary>The address <c>{parent}/{operator}/{vehicle}/{unit token}/cpu</c>.</summary>
public class MqttCpuAddress : IMqttAddress
{
    public MqttCpuAddress(string parentId, string operatorId, string vehicleId, string unitTokenId)
    {
        ParentId = parentId;
        OperatorId = operatorId;
        VehicleId = vehicleId;
        UnitTokenId = unitTokenId;
    }

    public string ParentId { get; }
    public string OperatorId { get; }
    public string VehicleId { get; }
    public string UnitTokenId { get; }

    public string FullAddress => string.Join('/', ParentId, OperatorId, VehicleId, UnitTokenId, "cpu");
}
