// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): creates the Odoo CQRS data context.
namespace Prireto.Integration.Odoo.DataAccess.PostgreSQL.Interfaces;

public interface IOdooCqrsDataContextFactory
{
    OdooCqrsDataContext Create();
}
