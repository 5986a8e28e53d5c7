// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): publishing through the MQTT API.
namespace Prireto.Integration.MQTT.Services.API.Interfaces;

public interface IMqttApiServices
{
    Task PublishMqtt(MqttApiMessage message);
}
