// Stand-in for the maker's library Prireto.Integration.Mikrotik (not served by any registry): how to reach the Mikrotik routers; nothing here calls a member of it.
using Prireto.Integration.Mikrotik.Interfaces;

namespace Prireto.Integration.Mikrotik.Providers;

public class ConnectionInfoProvider : IConnectionInfoProvider
{
}
