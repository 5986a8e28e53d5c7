// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): data management services.
// Registered by AddMqttServices; the services layer calls none of their members.
namespace Prireto.Integration.MQTT.DataAccess.Interfaces;

public interface IMqttDataManagementServices
{
}
