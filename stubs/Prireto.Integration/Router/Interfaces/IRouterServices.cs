// Stand-in for the maker's library Prireto.Integration.Router (not served by any registry).
using Prireto.Common.Core;
using Prireto.Integration.Router.Domain;

namespace Prireto.Integration.Router.Interfaces;

public interface IRouterServices
{
    Task<Response<IEnumerable<RouterOnlineStatus>>> GetR1OnlineStatusAsync();
}
