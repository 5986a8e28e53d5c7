// Stand-in for the library SlimMessageBus (not served by any registry): the bus configuration that AddSlimMessageBus collects.
namespace SlimMessageBus.Host;

public class MessageBusBuilder
{
    internal Dictionary<Type, string> DefaultTopics { get; } = new();
    internal List<ConsumerRegistration> Consumers { get; } = [];
    internal bool EnableMessageSerialization { get; set; }
    internal bool HasJsonSerializer { get; set; }

    public MessageBusBuilder Produce<TMessage>(Action<ProducerBuilder<TMessage>> configure)
    {
        var builder = new ProducerBuilder<TMessage>();
        configure(builder);
        if (builder.Topic is not null)
        {
            DefaultTopics[typeof(TMessage)] = builder.Topic;
        }

        return this;
    }

    public MessageBusBuilder Consume<TMessage>(Action<ConsumerBuilder<TMessage>> configure)
    {
        var builder = new ConsumerBuilder<TMessage>();
        configure(builder);
        if (builder.ConsumerType is null)
        {
            throw new InvalidOperationException($"The consumer of {typeof(TMessage).Name} names no consumer type (WithConsumer).");
        }

        Consumers.Add(new ConsumerRegistration(typeof(TMessage), builder.TopicName ?? typeof(TMessage).FullName!, builder.ConsumerType));
        return this;
    }
}

internal sealed record ConsumerRegistration(Type MessageType, string Topic, Type ConsumerType);

public class ProducerBuilder<TMessage>
{
    internal string? Topic { get; private set; }

    public ProducerBuilder<TMessage> DefaultTopic(string topic)
    {
        Topic = topic;
        return this;
    }
}

public class ConsumerBuilder<TMessage>
{
    internal string? TopicName { get; private set; }
    internal Type? ConsumerType { get; private set; }

    public ConsumerBuilder<TMessage> Topic(string topic)
    {
        TopicName = topic;
        return this;
    }

    /// <summary>Messages are handled by <typeparamref name="TConsumer"/>, resolved from the container (register it there).</summary>
    public ConsumerBuilder<TMessage> WithConsumer<TConsumer>() where TConsumer : class, IConsumer<TMessage>
    {
        ConsumerType = typeof(TConsumer);
        return this;
    }
}
