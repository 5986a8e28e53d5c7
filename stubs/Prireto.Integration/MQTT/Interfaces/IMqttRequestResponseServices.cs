// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): request/response services.
// Registered by AddMqttServices; the services layer calls none of their members.
namespace Prireto.Integration.MQTT.Interfaces;

public interface IMqttRequestResponseServices
{
}

public interface IMqttCommandResponseServices
{
}

public interface IMqttLowLevelRequestResponseServices
{
}
