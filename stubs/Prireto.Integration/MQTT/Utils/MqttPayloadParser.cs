// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): reading message payloads.
using System.Buffers;
using System.Text;

namespace Prireto.Integration.MQTT.Utils;

public static class MqttPayloadParser
{
    /// <summary>The payload as UTF-8 text.</summary>
    public static string ParseToString(ReadOnlySequence<byte> payload) =>
        payload.IsEmpty ? string.Empty : Encoding.UTF8.GetString(payload);
}
