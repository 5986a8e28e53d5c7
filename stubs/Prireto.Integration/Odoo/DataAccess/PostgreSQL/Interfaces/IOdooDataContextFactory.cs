// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry).
namespace Prireto.Integration.Odoo.DataAccess.PostgreSQL.Interfaces;

public interface IOdooDataContextFactory
{
}
