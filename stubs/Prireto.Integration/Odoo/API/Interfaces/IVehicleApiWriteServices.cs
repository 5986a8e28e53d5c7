// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): the Odoo API.
namespace Prireto.Integration.Odoo.API.Interfaces;

public interface IVehicleApiWriteServices
{
}
