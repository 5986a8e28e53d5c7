// Stand-in for the library SlimMessageBus (not served by any registry): publishes a message to the consumers of its topic.
namespace SlimMessageBus;

public interface IPublishBus
{
    /// <summary>Delivers <paramref name="message"/> to every consumer of the topic <paramref name="path"/>
    /// (null: the producer's default topic for the message type) and completes when they have handled it.</summary>
    Task Publish<TMessage>(TMessage message, string? path = null, IDictionary<string, object>? headers = null,
        CancellationToken cancellationToken = default);
}
