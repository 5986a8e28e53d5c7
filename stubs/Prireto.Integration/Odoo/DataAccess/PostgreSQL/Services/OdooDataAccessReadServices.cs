// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): reads of Odoo's own database; nothing here calls a member of it.
using Prireto.Integration.Odoo.DataAccess.Interfaces;

namespace Prireto.Integration.Odoo.DataAccess.PostgreSQL.Services;

public class OdooDataAccessReadServices : IOdooDataAccessReadServices
{
}
