/*
 * Contract for loading OdooVehicle records for an operator key, either all of them or one by
 * vehicle name or id. Only the by-id lookup lacks a blocking form.
 */
using OdooVehicle = Prireto.Integration.Odoo.API.Domain.Vehicle.Vehicle;

namespace Prireto.Evnolia.Services.API.Interfaces.Vehicle;

public interface IOdooVehicleServices
{
    IList<OdooVehicle> LoadByOperator(string operatorKey);
    Task<IList<OdooVehicle>> LoadByOperatorAsync(string operatorKey);
    OdooVehicle LoadByVehicleName(string operatorKey, string vehicleName);
    Task<OdooVehicle> LoadByVehicleIdAsync(string operatorKey, string id);
    Task<OdooVehicle> LoadByVehicleNameAsync(string operatorKey, string vehicleName);
}
