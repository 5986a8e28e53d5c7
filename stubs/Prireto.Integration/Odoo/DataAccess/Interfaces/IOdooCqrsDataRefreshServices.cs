// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): puts what Odoo holds in the CQRS read store.
using Prireto.Integration.Odoo.API.Domain.Vehicle;

namespace Prireto.Integration.Odoo.DataAccess.Interfaces;

public interface IOdooCqrsDataRefreshServices
{
    Task RefreshVehiclesAsync(string operatorKey, IList<Vehicle> vehicles);
}
