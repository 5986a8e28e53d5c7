using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.Domain.Campaign;
using Prireto.Evnolia.Services.API.Domain;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Extensions;

/// <summary>
/// Converts campaign rows into the <see cref="DeviceItem"/> inventory shape.
/// </summary>
internal static class DeviceCampaignInfoExtensions
{
    /// <summary>
    /// Builds the device-manager inventory shape from a campaign row. The position is
    /// the monitor number out of the device name (<c>mon-1</c>).
    /// </summary>
    public static DeviceItem BuildDeviceItem(this DeviceCampaignInfo thisItem, string operatorKey)
    {
        // Replace strips every "mon-" in the name, not only a leading one: "mon-3" gives "3".
        var rawPosition = thisItem.DeviceName.Replace("mon-", string.Empty);

        // DeviceId keeps the full name, while Position holds only the number taken out of it.
        return new DeviceItem
        {
            OperatorKey = operatorKey,
            VehicleId = thisItem.VehicleName,
            VehicleNo = thisItem.CampaignBusNo,
            DeviceId = thisItem.DeviceName,
            Position = rawPosition.ToInteger()
        };
    }
}
