using Prireto.Common.Core.Extensions;
using Prireto.Common.DataAccess.PostgreSQL.Utils;
using Prireto.Integration.Mikrotik.Domain;
using Prireto.Evnolia.Services.API.Domain;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Extensions;

/// <summary>
/// Converts a Mikrotik active connection into the <see cref="DeviceItem"/> shape.
/// </summary>
internal static class MKActiveConnectionExtensions
{
    /// <summary>
    /// Builds the device-manager inventory shape from a live Mikrotik client. The position
    /// comes off the monitor number in the device name.
    /// </summary>
    public static DeviceItem BuildDeviceItem(this MKActiveConnection thisItem, string operatorKey)
    {
        // Example: "MNPX123_2" becomes "123_2", giving vehicle "123", position "2" and device
        // "mon-2". "mnpx" is removed wherever it occurs in the name.
        var originalName = thisItem.Name.ToLowerInvariant().Replace("mnpx", string.Empty);
        var tokenized = originalName.SplitByDelimiter("_");
        var vehicleId = tokenized[0];
        // The name must split on "_" into at least two parts.
        var position = tokenized[1];

        return new DeviceItem
        {
            OperatorKey = operatorKey,
            VehicleId = vehicleId,
            VehicleNo = vehicleId,
            DeviceId = "mon-" + position,
            Position = position.ToInteger()
        };
    }

    /// <summary>
    /// Must match the vehicle token from BuildDeviceItem so that names line up with the other
    /// sources.
    /// </summary>
    public static string GetVehicleName(this MKActiveConnection thisItem, string operatorKey, string vehicleType)
    {
        var originalName = thisItem.Name.ToLowerInvariant().Replace("mnpx", string.Empty);
        var tokenized = originalName.SplitByDelimiter("_");
        var vehicleId = tokenized[0];

        return VehicleIdBuilder.BuildVehicleName(operatorKey, vehicleId, vehicleType);
    }
}
