/*
 * Derives device and vehicle identity from a VPN connection's normalized user name. The name is
 * split on "-", with the second piece as the vehicle number and the third as the device number.
 */
using Prireto.Common.Core.Extensions;
using Prireto.Common.DataAccess.PostgreSQL.Utils;
using Prireto.Integration.Fortigate.Domain;
using Prireto.Integration.MQTT.Domain;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Extensions;

internal static  class VPNConnectionExtensions
{
    public static DeviceItem BuildDeviceItem(this VPNConnection thisItem, string operatorKey)
    {
        // The name needs at least three pieces; indexing fails otherwise. For example, a name
        // whose pieces are "x", "12" and "3" gives VehicleNo "12", DeviceId "mon-3" and Position
        // 3.
        var pieces = thisItem.NormalizedUser.SplitByDelimiter("-");
        var operatorShortName = pieces[0];
        var vehicleNo = pieces[1];
        var deviceNo = pieces[2];

        var deviceItem = new DeviceItem
        {
            OperatorKey = operatorKey,
            VehicleId = vehicleNo,
            VehicleNo = vehicleNo,
            DeviceId = "mon-" + deviceNo,
            Position = deviceNo.ToInteger()
        };

        return deviceItem;
    }

    public static string GetVehicleName(this VPNConnection thisItem, string operatorKey, string vehicleType)
    {
        var pieces = thisItem.NormalizedUser.SplitByDelimiter("-");
        // Only the vehicle-number piece feeds the name, so the result matches names built
        // elsewhere by VehicleIdBuilder.BuildVehicleName.
        var vehicleNo = pieces[1];

        return VehicleIdBuilder.BuildVehicleName(operatorKey, vehicleNo, vehicleType);

    }
}
