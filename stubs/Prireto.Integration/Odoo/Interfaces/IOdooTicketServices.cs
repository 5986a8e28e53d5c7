// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry).
namespace Prireto.Integration.Odoo.Interfaces;

public interface IOdooTicketServices
{
}
