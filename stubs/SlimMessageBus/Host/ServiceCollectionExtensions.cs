// Stand-in for the library SlimMessageBus (not served by any registry): registers the bus.
using Microsoft.Extensions.DependencyInjection;

namespace SlimMessageBus.Host;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSlimMessageBus(this IServiceCollection services, Action<MessageBusBuilder> configure)
    {
        var builder = new MessageBusBuilder();
        configure(builder);
        services.AddSingleton(builder);
        services.AddSingleton<MemoryMessageBus>();
        services.AddSingleton<IMessageBus>(sp => sp.GetRequiredService<MemoryMessageBus>());
        services.AddSingleton<IPublishBus>(sp => sp.GetRequiredService<MemoryMessageBus>());
        return services;
    }
}
