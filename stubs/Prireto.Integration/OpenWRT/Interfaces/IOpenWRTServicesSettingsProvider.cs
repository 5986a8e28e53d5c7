// Stand-in for the maker's library Prireto.Integration.OpenWRT (not served by any registry).
using Prireto.Integration.OpenWRT.Domain;

namespace Prireto.Integration.OpenWRT.Interfaces;

public interface IOpenWRTServicesSettingsProvider
{
    OpenWRTServicesSettings Get();
}
