/*
 * Wraps a bounded channel as a process queue. Producers call Enqueue, which never waits and fails
 * when the channel is at capacity. Consumers read the items through the exposed Reader.
 */
using System.Threading.Channels;
using Prireto.Evnolia.Services.API.Interfaces;

namespace Prireto.Evnolia.Services.API.Services
{
    public class ChannelProcessQueue<T> : IProcessQueue<T>
    {
        private readonly Channel<T> _channel;

        public ChannelProcessQueue(int capacity = 1000)
        {
            _channel = Channel.CreateBounded<T>(new BoundedChannelOptions(capacity)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = false,
                SingleWriter = false
            });
        }

        public void Enqueue(T item)
        {
            // TryWrite returns false at once when the buffer already holds capacity items, so a
            // full queue throws here instead of blocking the caller.
            if (!_channel.Writer.TryWrite(item))
            {
                // Queue is full and FullMode is set to Wait
                throw new InvalidOperationException("Queue is full!");
            }
        }

        public ChannelReader<T> Reader => _channel.Reader;
    }
}
