// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): the operators Odoo knows.
using Prireto.Common.Core;
using Prireto.Integration.Odoo.API.Domain.Vehicle;

namespace Prireto.Integration.Odoo.Interfaces;

public interface IOdooVehicleOperatorServices
{
    Task<Response<IList<VehicleOperator>>> LoadOperatorsAsync();
}
