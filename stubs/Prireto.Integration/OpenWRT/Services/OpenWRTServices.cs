// Stand-in for the maker's library Prireto.Integration.OpenWRT (not served by any registry): the router management services, registered by
// AddOpenWrtServices; the services layer calls none of its members.
using Prireto.Integration.OpenWRT.Interfaces;

namespace Prireto.Integration.OpenWRT.Services;

public class OpenWRTServices : IOpenWRTServices
{
}
