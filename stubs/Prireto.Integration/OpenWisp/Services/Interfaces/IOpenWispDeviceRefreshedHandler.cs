// Stand-in for the maker's library Prireto.Integration.OpenWisp (not served by any registry): called with the devices of each refreshed OpenWisp snapshot.
using Prireto.Integration.OpenWisp.Services.Domain;

namespace Prireto.Integration.OpenWisp.Services.Interfaces;

public interface IOpenWispDeviceRefreshedHandler
{
    Task HandleAsync(IList<OpenWispDevice> devices, CancellationToken cancellationToken);
}
