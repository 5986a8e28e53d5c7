/*
 * Builds a vehicle's status report line. It asks screens 1 to 3 concurrently for their modules
 * delivery and puts the answers beside the vehicle's own fields.
 */
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Domain.Reporting;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

internal static class VehicleStatusReportLineExtensions
{
    /// <summary>The report line of a vehicle; the modules of each screen with a VPN address are read from the screen
    /// as <paramref name="userName"/>.</summary>
    public static async Task<VehicleStatusReportLine> ToVehicleReportLine(this VehicleStatusInformation thisItem,
        string? userName, string? password)
    {
        // Task.WhenAll keeps the order of Range(1, 3), so screens[0] is position 1, whatever order
        // the calls finish in.
        var screens = await Task.WhenAll(Enumerable.Range(1, 3).Select(async position =>
        {
            // Takes the first monitor at this position that has a non-empty VPN address; no such
            // monitor gives "".
            var address = thisItem.ConnectedDevices
                .FirstOrDefault(x => x.IsMonitor && x.Position == position && !string.IsNullOrEmpty(x.VpnConnectionInfo?.Address))
                ?.VpnConnectionInfo!.Address ?? string.Empty;
            // A screen without an address is not queried and gets empty modules; null credentials
            // are sent as "".
            var modules = address.Length == 0 ? string.Empty : await ModulesDeliveryGetter.GetAsync(address, userName ?? "", password ?? "");
            return (Address: address, Modules: modules);
        }));

        return new VehicleStatusReportLine
        {
            VehicleName = thisItem.VehicleName,
            VehicleNo = thisItem.VehicleNo,
            VehicleBrand = thisItem.VehicleBrand,
            CommissioningDate = thisItem.CommissioningDate,
            IsOnline = thisItem.IsOnline,
            IsActive = thisItem.IsActive,
            DeviceCount = thisItem.DeviceCount,
            Scr_1_Address = screens[0].Address,
            Scr_1_Modules = screens[0].Modules,
            Scr_2_Address = screens[1].Address,
            Scr_2_Modules = screens[1].Modules,
            Scr_3_Address = screens[2].Address,
            Scr_3_Modules = screens[2].Modules
        };
    }
}
