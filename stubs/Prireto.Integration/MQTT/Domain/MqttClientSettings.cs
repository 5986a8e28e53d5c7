// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): the broker connection settings.
namespace Prireto.Integration.MQTT.Domain;

public class MqttClientSettings
{
    public string Name { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;

    /// <summary>How long after its last heartbeat a device still counts as online.</summary>
    public int OnlineIndicatorSecond { get; set; }

    public override string ToString() => $"Name={Name}, ClientId={ClientId}, Host={Host}, Port={Port}, UserName={UserName}";
}
