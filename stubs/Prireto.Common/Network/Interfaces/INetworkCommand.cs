// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): a command built for one device.
using Prireto.Common.Network.Domain;

namespace Prireto.Common.Network.Interfaces;

public interface INetworkCommand
{
    NetworkCommandResponse Execute();
}
