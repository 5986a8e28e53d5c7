// Stand-in for the maker's library Prireto.Integration.VDV (not served by any registry).
using Prireto.Integration.VDV.Services.API.Domain;

namespace Prireto.Integration.VDV.Services.API.Interfaces;

public interface IVdvApiServices
{
    Task<IList<VdvStop>> LoadStopsAsync(CancellationToken cancellationToken = default);
}
