// Stand-in for the library SlimMessageBus (not served by any registry): the in-memory transport's settings.
namespace SlimMessageBus.Host.Memory;

public class MemoryMessageBusSettings
{
    /// <summary>Consumers get a serialized and deserialized copy of each message instead of the published instance.</summary>
    public bool EnableMessageSerialization { get; set; }
}

public static class MessageBusBuilderMemoryExtensions
{
    public static MessageBusBuilder WithProviderMemory(this MessageBusBuilder builder, Action<MemoryMessageBusSettings>? configure = null)
    {
        var settings = new MemoryMessageBusSettings();
        configure?.Invoke(settings);
        builder.EnableMessageSerialization = settings.EnableMessageSerialization;
        return builder;
    }
}
