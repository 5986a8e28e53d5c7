// Stand-in for the maker's library Prireto.Integration.Mikrotik (not served by any registry): the active connections and accounts of a (virtual) router.
namespace Prireto.Integration.Mikrotik.Domain;

public class VirtualRouterInfo
{
    public IList<MKActiveConnection> Connections { get; set; } = [];
    public IList<MKPppSecret> Secrets { get; set; } = [];
}
