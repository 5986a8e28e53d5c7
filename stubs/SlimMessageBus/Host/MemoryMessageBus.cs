// Stand-in for the library SlimMessageBus (not served by any registry): the in-memory transport; a published message goes straight to the consumers of its topic, each resolved in its own DI scope.
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace SlimMessageBus.Host;

internal sealed class MemoryMessageBus : IMessageBus
{
    private readonly MessageBusBuilder _settings;
    private readonly IServiceScopeFactory _scopeFactory;

    public MemoryMessageBus(MessageBusBuilder settings, IServiceScopeFactory scopeFactory)
    {
        _settings = settings;
        _scopeFactory = scopeFactory;
    }

    public async Task Publish<TMessage>(TMessage message, string? path = null, IDictionary<string, object>? headers = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        var messageType = message.GetType();
        var topic = path ?? ResolveDefaultTopic(messageType);

        foreach (var registration in _settings.Consumers.Where(x => x.Topic == topic && x.MessageType.IsAssignableFrom(messageType)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var delivered = _settings.EnableMessageSerialization ? RoundTrip(message, registration.MessageType) : message;

            using var scope = _scopeFactory.CreateScope();
            var consumer = scope.ServiceProvider.GetRequiredService(registration.ConsumerType);
            var consumerInterface = typeof(IConsumer<>).MakeGenericType(registration.MessageType);
            var onHandle = consumerInterface.GetMethod(nameof(IConsumer<object>.OnHandle))!;
            await (Task)onHandle.Invoke(consumer, [delivered, cancellationToken])!;
        }
    }

    private string ResolveDefaultTopic(Type messageType)
    {
        for (var type = messageType; type is not null; type = type.BaseType)
        {
            if (_settings.DefaultTopics.TryGetValue(type, out var topic))
            {
                return topic;
            }
        }

        return messageType.FullName!;
    }

    // With serialization on, a consumer gets its own copy, as it would from a real transport.
    private object RoundTrip(object message, Type messageType)
    {
        if (!_settings.HasJsonSerializer)
        {
            throw new InvalidOperationException("Message serialization is on but no serializer is configured (AddJsonSerializer).");
        }

        return JsonSerializer.Deserialize(JsonSerializer.Serialize(message, message.GetType()), messageType)!;
    }
}
