// Stand-in for the maker's library Prireto.Integration.Fortigate (not served by any registry).
using Prireto.Integration.Fortigate.Domain;

namespace Prireto.Integration.Fortigate.Interfaces;

public interface IFortigateServicesSettingsProvider
{
    FortigateServicesSettings Get();
}
