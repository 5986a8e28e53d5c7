// Stand-in for the maker's library Prireto.Integration.Mikrotik (not served by any registry): the data context of the stored Mikrotik data; nothing here calls a member of it.
using Prireto.Integration.Mikrotik.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Integration.Mikrotik.DataAccess.PostgreSQL.Services;

public class MikrotikDataContextFactory : IMikrotikDataContextFactory
{
}
