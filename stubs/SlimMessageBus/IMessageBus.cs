// Stand-in for the library SlimMessageBus (not served by any registry): the bus as services receive it.
namespace SlimMessageBus;

public interface IMessageBus : IPublishBus
{
}
