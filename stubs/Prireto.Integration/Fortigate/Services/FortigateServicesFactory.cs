// Stand-in for the maker's library Prireto.Integration.Fortigate (not served by any registry): the factory the
// registration names; the services layer calls none of its members.
using Prireto.Integration.Fortigate.Interfaces;

namespace Prireto.Integration.Fortigate.Services;

public class FortigateServicesFactory : IFortigateServicesFactory
{
}
