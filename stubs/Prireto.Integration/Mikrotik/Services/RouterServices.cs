// Stand-in for the maker's library Prireto.Integration.Mikrotik (not served by any registry): the Mikrotik routers; nothing here calls a member of it.
using Prireto.Integration.Mikrotik.Interfaces;

namespace Prireto.Integration.Mikrotik.Services;

public class RouterServices : IRouterServices
{
}
