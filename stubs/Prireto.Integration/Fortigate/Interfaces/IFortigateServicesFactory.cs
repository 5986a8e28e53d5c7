// Stand-in for the maker's library Prireto.Integration.Fortigate (not served by any registry).
namespace Prireto.Integration.Fortigate.Interfaces;

public interface IFortigateServicesFactory
{
}
