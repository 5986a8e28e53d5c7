/*
 * Derives a vehicle name for a GTFS vehicle position from the operator key, the vehicle id and the
 * vehicle type, by passing them to VehicleIdBuilder.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Prireto.Common.DataAccess.PostgreSQL.Utils;
using Prireto.Integration.GTFS.Domain;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Extensions
{
    internal static class MTVehiclePositionExtensions
    {
        public static string GetVehicleName(this MTVehiclePosition thisItem, string operatorKey, string vehicleType)
        {
            // A missing VehicleId is passed on as its type's default value.
            return VehicleIdBuilder.BuildVehicleName(operatorKey, thisItem.VehicleId.GetValueOrDefault(), vehicleType);
        }
    }
}
