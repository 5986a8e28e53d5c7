// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): a topic address of a device part.
namespace Prireto.Integration.MQTT.Interfaces;

public interface IMqttAddress
{
    string FullAddress { get; }
}
