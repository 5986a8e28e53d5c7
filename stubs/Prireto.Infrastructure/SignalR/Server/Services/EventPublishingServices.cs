// Stand-in for the maker's library Prireto.Infrastructure.SignalR (not served by any registry): pushes messages to the
// clients of a hub through its hub context.
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Prireto.Infrastructure.SignalR.Server.Interface;

namespace Prireto.Infrastructure.SignalR.Server.Services;

public class EventPublishingServices<THub> : IEventPublishingServices<THub> where THub : Hub
{
    private readonly IHubContext<THub> _hubContext;
    private readonly ILogger<EventPublishingServices<THub>> _logger;

    public EventPublishingServices(IHubContext<THub> hubContext, ILoggerFactory loggerFactory)
    {
        _hubContext = hubContext;
        _logger = loggerFactory.CreateLogger<EventPublishingServices<THub>>();
    }

    /// <summary>Starts the push and returns; a push that fails is logged.</summary>
    public void Publish(string handler, object message, string connectionId, string source)
    {
        var clients = string.IsNullOrEmpty(connectionId) ? _hubContext.Clients.All : _hubContext.Clients.Client(connectionId);
        _logger.LogDebug("[{source}] pushes [{handler}] to [{connectionId}]", source, handler, string.IsNullOrEmpty(connectionId) ? "all" : connectionId);
        clients.SendAsync(handler, message).ContinueWith(
            push => _logger.LogError(push.Exception, "[{source}] failed to push [{handler}]", source, handler),
            TaskContinuationOptions.OnlyOnFaulted);
    }
}
