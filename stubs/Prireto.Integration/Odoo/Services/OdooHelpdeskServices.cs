// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): Odoo's helpdesk; nothing here calls a member of it.
using Prireto.Integration.Odoo.Interfaces;

namespace Prireto.Integration.Odoo.Services;

public class OdooHelpdeskServices : IOdooHelpdeskServices
{
}
