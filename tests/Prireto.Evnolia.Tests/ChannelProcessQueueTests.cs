/*
 * Checks that a ChannelProcessQueue of capacity 2 hands items to its Reader in FIFO order, and
 * that Enqueue throws InvalidOperationException when full instead of waiting.
 */
using Prireto.Evnolia.Services.API.Services;

namespace Prireto.Evnolia.Tests;

public class ChannelProcessQueueTests
{
    [Fact]
    public async Task Queue_hands_items_on_in_order_and_refuses_when_full()
    {
        var queue = new ChannelProcessQueue<string>(capacity: 2);
        queue.Enqueue("a");
        queue.Enqueue("b");

        Assert.Throws<InvalidOperationException>(() => queue.Enqueue("c"));
        Assert.Equal("a", await queue.Reader.ReadAsync());
        Assert.Equal("b", await queue.Reader.ReadAsync());
    }
}
