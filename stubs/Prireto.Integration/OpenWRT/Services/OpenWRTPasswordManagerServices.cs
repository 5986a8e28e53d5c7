// Stand-in for the maker's library Prireto.Integration.OpenWRT (not served by any registry): the routers' password manager, registered by
// AddOpenWrtServices; the services layer calls none of its members.
using Prireto.Integration.OpenWRT.Interfaces;

namespace Prireto.Integration.OpenWRT.Services;

public class OpenWRTPasswordManagerServices : IOpenWRTPasswordManagerServices
{
}
