// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): the vehicles kept in the Odoo CQRS read store (a vehicle that is not there loads as null).
using Prireto.Integration.Odoo.API.Domain.Vehicle;

namespace Prireto.Integration.Odoo.DataAccess.Interfaces;

public interface IOdooCqrsDataAccessServices
{
    IList<Vehicle> LoadVehiclesByOperator(string operatorKey);
    Task<IList<Vehicle>> LoadVehiclesByOperatorAsync(string operatorKey);
    Vehicle? LoadVehicleByName(string operatorKey, string vehicleName);
    Task<Vehicle?> LoadVehicleByIdAsync(string operatorKey, string id);
    Task<Vehicle?> LoadVehicleByNameAsync(string operatorKey, string vehicleName);
    Task AddOrUpdateVehicleAsync(Vehicle vehicle);
}
