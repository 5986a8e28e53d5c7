// Stand-in for the maker's library Prireto.Infrastructure.SignalR (not served by any registry): the hub the dashboards connect to for MQTT-driven updates.
using Microsoft.AspNetCore.SignalR;

namespace Prireto.Infrastructure.SignalR.Server.Hubs;

public class MqttSignalRHub : Hub
{
}
