// Stand-in for the maker's library Prireto.Integration.Mikrotik (not served by any registry).
namespace Prireto.Integration.Mikrotik.DataAccess.Interfaces;

public interface IMikrotikDataAccessServices
{
}
