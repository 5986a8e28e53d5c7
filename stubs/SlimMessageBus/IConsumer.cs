// Stand-in for the library SlimMessageBus (not served by any registry): handles the messages of one type.
namespace SlimMessageBus;

public interface IConsumer<in TMessage>
{
    Task OnHandle(TMessage message, CancellationToken cancellationToken);
}
