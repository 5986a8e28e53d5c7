/*
 * Builds a vehicle's key from its operator key, vehicle number and the given vehicle type through
 * VehicleIdBuilder.BuildVehicleName.
 */
using Prireto.Common.DataAccess.PostgreSQL.Utils;
using Prireto.Integration.Odoo.API.Domain.Vehicle;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Extensions;
internal static class VehicleExtensions
{
    public static string GetVehicleKey(this Vehicle vehicle, string vehicleType)
    {
        return VehicleIdBuilder.BuildVehicleName(vehicle.OperatorKey, vehicle.VehicleNo, vehicleType);
    }
}
