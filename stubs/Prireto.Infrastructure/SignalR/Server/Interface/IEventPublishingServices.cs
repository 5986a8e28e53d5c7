// Stand-in for the maker's library Prireto.Infrastructure.SignalR (not served by any registry): pushes a message to the clients of a hub.
using Microsoft.AspNetCore.SignalR;

namespace Prireto.Infrastructure.SignalR.Server.Interface;

public interface IEventPublishingServices<THub> where THub : Hub
{
    /// <summary>Sends <paramref name="message"/> to the client method <paramref name="handler"/>: to the connection
    /// <paramref name="connectionId"/>, or to every client when it is empty. <paramref name="source"/> names the caller for the log.</summary>
    void Publish(string handler, object message, string connectionId, string source);
}
