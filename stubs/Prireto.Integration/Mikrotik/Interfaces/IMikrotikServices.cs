// Stand-in for the maker's library Prireto.Integration.Mikrotik (not served by any registry): the API of one Mikrotik router.
using Prireto.Integration.Mikrotik.Domain;

namespace Prireto.Integration.Mikrotik.Interfaces;

public interface IMikrotikServices
{
    VirtualRouterInfo GetVirtualRouterInfo(CancellationToken cancellationToken);
}
