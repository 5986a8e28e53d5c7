/*
 * Generic queue contract: Enqueue adds items, and consumers read them through a ChannelReader.
 */
using System.Threading.Channels;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IProcessQueue<T>
{
    void Enqueue(T item);

    ChannelReader<T> Reader { get; }
}
