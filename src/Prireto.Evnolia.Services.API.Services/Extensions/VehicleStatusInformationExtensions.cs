/*
 * Builds one small status report line for a vehicle by combining its registry data with the two
 * VPN connection lists, the realtime vehicle positions and the static trip info. Connections are
 * matched by a name prefix built from the vehicle number. VPN A uses user names such as
 * "VIA-{vehicle}-{device}", and VPN B uses connection names such as "mnpx{vehicle}_{device}". The
 * screen 3 columns depend on a device count derived from the brand. The GTFS columns are filled
 * from the position when one exists, and from the matching trip info when that is found.
 */
using System.Collections.Frozen;
using Prireto.Common.DataAccess.Domain;
using Prireto.Common.Core.Extensions;
using Prireto.Integration.Fortigate.Domain;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain.API;
using Prireto.Integration.GTFS.Utils;
using Prireto.Integration.Mikrotik.Domain;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Domain.Reporting;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

internal static class VehicleStatusInformationExtensions
{
    public static VehicleStatusReportLineSmall ToVehicleReportLineSmall(
        this VehicleStatusInformation thisItem,
        IList<MKActiveConnection> awsConnections,
        IList<VPNConnection> fortigateConnections,
        FrozenDictionary<string, VehiclePosition> vehiclePositions,
        IList<TripInfoExt> tripInfo,
        ViaDepotFences viaDepotFence)
    {
        var report = new VehicleStatusReportLineSmall();
        
        report.VehicleName = thisItem.VehicleName;
        report.CommissioningDate = thisItem.CommissioningDate;
        report.VehicleBrand = thisItem.VehicleBrand;
        report.DeviceCount = GetDeviceCount(thisItem.VehicleBrand);
        // Text columns not derived here start as empty strings rather than null.
        report.Status = string.Empty;
        report.Online_VPN_A_Count = GetOnlineCount(fortigateConnections, thisItem.VehicleNo);
        report.Online_VPN_B_Count = GetOnlineCount(awsConnections, thisItem.VehicleNo);
        report.Warnings_Messages = string.Empty;
        
        report.Scr_1_GFTS = string.Empty;
        report.Scr_1_Status = string.Empty;
        report.Scr_1_Screenshot = string.Empty;
        report.Scr_1_VPN_A_Connected = GetIsConnected(fortigateConnections, thisItem.VehicleNo, 1);
        report.Scr_1_VPN_B_Connected = GetIsConnected(awsConnections, thisItem.VehicleNo, 1);
        
        report.Scr_2_GFTS = string.Empty;
        report.Scr_2_Status = string.Empty;
        report.Scr_2_Screenshot = string.Empty;
        report.Scr_2_VPN_A_Connected = GetIsConnected(fortigateConnections, thisItem.VehicleNo, 2);
        report.Scr_2_VPN_B_Connected = GetIsConnected(awsConnections, thisItem.VehicleNo, 2);
        
        report.Scr_3_GFTS = string.Empty;
        report.Scr_3_Status = string.Empty;
        report.Scr_3_Screenshot = string.Empty;
        // Screen 3 uses the overloads that take the device count, so vehicles with only two
        // devices get an empty column instead of NOT ONLINE.
        report.Scr_3_VPN_A_Connected = GetIsConnected(fortigateConnections, thisItem.VehicleNo, 3, report.DeviceCount );
        report.Scr_3_VPN_B_Connected = GetIsConnected(awsConnections, thisItem.VehicleNo, 3, report.DeviceCount );
        
        // Positions are keyed by the vehicle number as a string. On a miss vehiclePosition stays
        // null, and only the message column is set.
        vehiclePositions.TryGetValue(thisItem.VehicleNo.ToString(), out var vehiclePosition);

        if (vehiclePosition == null)
        {
            report.GTFS_Message = $"No trip info found in GTFSRT";
        }
        else
        {
            // Get GTFSRT item
            report.GTFS_TripId = vehiclePosition.TripId ?? string.Empty;
            report.GTFS_Latitude = vehiclePosition.Location.Latitude.ToString();
            report.GTFS_Longitude = vehiclePosition.Location.Longitude.ToString();

            var coordinate = new MTGeoCoordinate(vehiclePosition.Location.Latitude, vehiclePosition.Location.Longitude, "");
            // The position is tested against the depot fences; outside any depot the column stays
            // empty.
            report.GTFS_InDepot = viaDepotFence.IsInDepot(coordinate) ? "In Depot" : string.Empty;

            // Linear search of tripInfo by trip id, where the first match wins.
            var tripInfoItem = tripInfo.FirstOrDefault(item => item.TripId == vehiclePosition.TripId);
            if(tripInfoItem != null)
            {
                report.GTFS_RouteId = tripInfoItem.RouteId;
                report.GTFS_RouteName = tripInfoItem.RouteLongName.OrEmpty();
            }
            else
            {
                report.GTFS_Message = $"No trip info found in GTFS for tripId [{vehiclePosition.TripId}]";
            }
        }
        
        return report;
    }

    /// <summary>
    /// Counts VPN A users whose name starts with, for example, "VIA-123-1" for vehicle 123, device
    /// 1. Exactly one match means Online, and zero or several mean NOT ONLINE. Because this is a
    /// prefix match, a user such as "VIA-123-10" also counts toward device 1.
    /// </summary>
    static string GetIsConnected(IList<VPNConnection> fortigateConnections, string vehicleNo, int deviceNo)
    {
        var filterStr = $"VIA-{vehicleNo}-{deviceNo}";

        var numberOfDevicesWithThatNumber = fortigateConnections.Count(item => item.NormalizedUser.StartsWith(filterStr, StringComparison.InvariantCultureIgnoreCase));

        if (numberOfDevicesWithThatNumber != 1) return "NOT ONLINE";
        return "Online";
    }

    /// <summary>
    /// Same exact-one-match rule as the VPN A check, applied to VPN B connection names such as
    /// "mnpx123_1".
    /// </summary>
    static string GetIsConnected(IList<MKActiveConnection> awsConnections, string vehicleNo, int deviceNo)
    {
        var filterStr = $"mnpx{vehicleNo}_{deviceNo}";

        var numberOfDevicesWithThatNumber = awsConnections.Count(item => item.Name.StartsWith(filterStr, StringComparison.InvariantCultureIgnoreCase));

        if (numberOfDevicesWithThatNumber != 1) return "NOT ONLINE";
        return "Online";
    }
    
    /// <summary>
    /// Returns an empty string when deviceNo exceeds deviceCount, for example device 3 on a
    /// two-device vehicle. Otherwise the same exact-one-match rule applies.
    /// </summary>
    static string GetIsConnected(IList<VPNConnection> fortigateConnections, string vehicleNo, int deviceNo, int deviceCount )
    {
        if(deviceNo > deviceCount)
        {
            return string.Empty;
        }

        var filterStr = $"VIA-{vehicleNo}-{deviceNo}";

        var numberOfDevicesWithThatNumber = fortigateConnections.Count(item => item.NormalizedUser.StartsWith(filterStr, StringComparison.InvariantCultureIgnoreCase));

        if (numberOfDevicesWithThatNumber != 1) return "NOT ONLINE";
        return "Online";
    }

    static string GetIsConnected(IList<MKActiveConnection> awsConnections, string vehicleNo, int deviceNo, int deviceCount )
    {
        if(deviceNo > deviceCount)
        {
            return string.Empty;
        }

        var filterStr = $"mnpx{vehicleNo}_{deviceNo}";

        var numberOfDevicesWithThatNumber = awsConnections.Count(item => item.Name.StartsWith(filterStr, StringComparison.InvariantCultureIgnoreCase));

        if (numberOfDevicesWithThatNumber != 1) return "NOT ONLINE";
        return "Online";
    }

    /// <summary>
    /// Counts every VPN A user for the vehicle; for example, "VIA-123-" matches any device of
    /// vehicle 123, and the trailing dash keeps vehicle 1234 out.
    /// </summary>
    static int GetOnlineCount(IList<VPNConnection> fortigateConnections, string vehicleNo)
    {
        var filterStr = "VIA-" + vehicleNo + "-";

        var numberOfDevicesWithThatNumber = fortigateConnections.Count(item => item.NormalizedUser.StartsWith(filterStr, StringComparison.InvariantCultureIgnoreCase));

        return numberOfDevicesWithThatNumber;
    }

    /// <summary>
    /// VPN B counterpart of the count, using the prefix "mnpx123_" for vehicle 123, whose trailing
    /// underscore likewise keeps vehicle 1234 out.
    /// </summary>
    static int GetOnlineCount(IList<MKActiveConnection> awsConnections, string vehicleNo)
    {
        var filterStr = "mnpx" + vehicleNo + "_";

        var numberOfDevicesWithThatNumber = awsConnections.Count(item => item.Name.StartsWith(filterStr, StringComparison.InvariantCultureIgnoreCase));

        return numberOfDevicesWithThatNumber;
    }

    /// <summary>
    /// Returns three devices when the brand contains one particular name, compared ignoring case. A
    /// null or empty brand, or any other brand, gives two.
    /// </summary>
    static int GetDeviceCount(string vehicleBrand)
    {
        if (!string.IsNullOrEmpty(vehicleBrand) && vehicleBrand.Contains("Nabi", StringComparison.InvariantCultureIgnoreCase))
        {
            return 3;
        }
         //  Other are 2
        return 2;

    }
}
