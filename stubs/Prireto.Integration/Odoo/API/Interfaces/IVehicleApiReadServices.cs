// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): the vehicles of Odoo's API.
using Prireto.Common.Core;
using Prireto.Integration.Odoo.API.Domain.Vehicle;

namespace Prireto.Integration.Odoo.API.Interfaces;

public interface IVehicleApiReadServices
{
    Task<Response<IList<Vehicle>>> LoadVehiclesByOperatorAsync(int operatorId);
}
