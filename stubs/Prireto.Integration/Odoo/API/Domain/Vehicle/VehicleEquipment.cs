// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): an equipment item Odoo lists for a vehicle (only counted here).
namespace Prireto.Integration.Odoo.API.Domain.Vehicle;

public class VehicleEquipment
{
}
