// Stand-in for the maker's library Prireto.Integration.Fortigate (not served by any registry).
using Prireto.Common.Core;
using Prireto.Integration.Fortigate.Domain;

namespace Prireto.Integration.Fortigate.Interfaces;

public interface IFortigateServices
{
    Response<IList<VPNConnection>> LoadConnectionInfo();
    Task<Response<IList<VPNConnection>>> LoadConnectionInfoAsync(CancellationToken cancellationToken = default);
    Response<IList<VPNUser>> LoadUserInfo();
}
