// Stand-in for the library SlimMessageBus (not served by any registry): messages serialized as JSON (System.Text.Json) where the transport serializes them.
namespace SlimMessageBus.Host.Serialization.Json;

public static class MessageBusBuilderJsonExtensions
{
    public static MessageBusBuilder AddJsonSerializer(this MessageBusBuilder builder)
    {
        builder.HasJsonSerializer = true;
        return builder;
    }
}
