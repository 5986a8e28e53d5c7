// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): the latest alert of a device.
namespace Prireto.Integration.MQTT.Domain;

public class MTMqttAlert : MTMqttMessage
{
    public MTMqttAlert()
    {
    }

    public MTMqttAlert(MTMqttMessage message)
    {
        MTMqttMessageCopier.CopyTo(message, this);
        LastUpdate = message.CreateDate;
    }

    public DateTime LastUpdate { get; set; }
}
