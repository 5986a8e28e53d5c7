/*
 * Turns an MQTT heartbeat into an Odoo vehicle record that carries the given vehicle number and
 * type. Its name is built by VehicleIdBuilder from operator, number and type.
 */
using Prireto.Common.DataAccess.PostgreSQL.Utils;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.Odoo.API.Domain.Vehicle;

namespace Prireto.Evnolia.Services.API.Services;

public static class MqttHeartbeatVehicleExtensions
{
    /// <summary>The vehicle a heartbeat comes from, named "OPERATOR-TYPE-NUMBER" like the other vehicles.</summary>
    public static Vehicle ToVehicle(this MTMqttHeartbeat thisItem, string vehicleNo, string operatorName, string vehicleType)
    {
        return new Vehicle
        {
            VehicleNo = vehicleNo,
            Name = VehicleIdBuilder.BuildVehicleName(operatorName, vehicleNo, vehicleType),
            VehicleType = vehicleType
        };
    }
}
