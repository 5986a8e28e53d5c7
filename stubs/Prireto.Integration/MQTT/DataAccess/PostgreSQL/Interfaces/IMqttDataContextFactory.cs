// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): the MQTT data context and its factory.
using Prireto.Integration.MQTT.DataAccess.Domain;

namespace Prireto.Integration.MQTT.DataAccess.PostgreSQL.Interfaces;

public interface IMqttDataContextFactory
{
    IMqttDataContext Create();
}

public interface IMqttDataContext : IDisposable
{
    IQueryable<MqttMessageDto> MqttMessages { get; }

    IQueryable<LatestHeartbeatDto> LatestHeartbeats { get; }
}
