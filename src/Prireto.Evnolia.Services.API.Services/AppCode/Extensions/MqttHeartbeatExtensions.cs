using Prireto.Common.Core.Extensions;
using Prireto.Common.DataAccess.PostgreSQL.Utils;
using Prireto.Integration.MQTT.Domain;
using Prireto.Evnolia.Services.API.Domain;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Extensions;

/// <summary>
/// Converts an MQTT heartbeat into the <see cref="DeviceItem"/> shape.
/// </summary>
internal static class MqttHeartbeatExtensions
{
    /// <summary>
    /// Builds the device-manager inventory shape from a live heartbeat. The position is the
    /// number after the last <c>-</c> in the unit token.
    /// </summary>
    public static DeviceItem BuildDeviceItem(this MTMqttHeartbeat thisItem, string operatorKey)
    {
        // Example: "mon-3" gives position 3, and the full token stays the device id.
        var tokenized = thisItem.UnitTokenId.SplitByDelimiter("-");
        var position = tokenized.Last();

        return new DeviceItem
        {
            OperatorKey = operatorKey,
            VehicleId = thisItem.VehicleId,
            VehicleNo = thisItem.VehicleId,
            DeviceId = thisItem.UnitTokenId,
            Position = position.ToInteger()
        };
    }

    /// <summary>
    /// The vehicle id comes straight from the heartbeat, so no name parsing is needed here.
    /// </summary>
    public static string GetVehicleName(this MTMqttHeartbeat thisItem, string operatorKey, string vehicleType)
    {
        return VehicleIdBuilder.BuildVehicleName(operatorKey, thisItem.VehicleId, vehicleType);
    }
}
