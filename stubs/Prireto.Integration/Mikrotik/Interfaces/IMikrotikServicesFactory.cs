// Stand-in for the maker's library Prireto.Integration.Mikrotik (not served by any registry).
using Prireto.Integration.Mikrotik.Domain;

namespace Prireto.Integration.Mikrotik.Interfaces;

public interface IMikrotikServicesFactory
{
    IMikrotikServices Build(MikrotikConnectionConfig config);
}
