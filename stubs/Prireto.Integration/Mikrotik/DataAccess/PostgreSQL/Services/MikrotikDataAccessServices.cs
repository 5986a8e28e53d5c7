// Stand-in for the maker's library Prireto.Integration.Mikrotik (not served by any registry): the stored Mikrotik data; nothing here calls a member of it.
using Prireto.Integration.Mikrotik.DataAccess.Interfaces;

namespace Prireto.Integration.Mikrotik.DataAccess.PostgreSQL.Services;

public class MikrotikDataAccessServices : IMikrotikDataAccessServices
{
}
