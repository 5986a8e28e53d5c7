/*
 * One short report row for each vehicle, mostly strings: counts of VPN A and VPN B connections,
 * the same group of columns for each of three screens, and fields for GTFS position and route.
 */
namespace Prireto.Evnolia.Services.API.Domain.Reporting;

/// <summary>A line of the equipment status report: VPN connections and GTFS position of a vehicle.</summary>
public class VehicleStatusReportLineSmall
{
    /// <summary>
    /// The property names become the column names of the "Vehicle Status" table, so renaming a
    /// property renames its column.
    /// </summary>
    public string VehicleName { get; set; } = string.Empty;
    public DateTime? CommissioningDate { get; set; }
    public string VehicleBrand { get; set; } = string.Empty;
    public int DeviceCount { get; set; }
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// The two VPN counts and DeviceCount are the only int columns; the connected flags for each
    /// screen are text.
    /// </summary>
    public int Online_VPN_A_Count { get; set; }
    public int Online_VPN_B_Count { get; set; }
    public string Warnings_Messages { get; set; } = string.Empty;
    /// <summary>
    /// Screens 1 to 3 each repeat the same five columns: GTFS, status, screenshot and the two VPN
    /// flags.
    /// </summary>
    public string Scr_1_GFTS { get; set; } = string.Empty;
    public string Scr_1_Status { get; set; } = string.Empty;
    public string Scr_1_Screenshot { get; set; } = string.Empty;
    public string Scr_1_VPN_A_Connected { get; set; } = string.Empty;
    public string Scr_1_VPN_B_Connected { get; set; } = string.Empty;
    public string Scr_2_GFTS { get; set; } = string.Empty;
    public string Scr_2_Status { get; set; } = string.Empty;
    public string Scr_2_Screenshot { get; set; } = string.Empty;
    public string Scr_2_VPN_A_Connected { get; set; } = string.Empty;
    public string Scr_2_VPN_B_Connected { get; set; } = string.Empty;
    public string Scr_3_GFTS { get; set; } = string.Empty;
    public string Scr_3_Status { get; set; } = string.Empty;
    public string Scr_3_Screenshot { get; set; } = string.Empty;
    public string Scr_3_VPN_A_Connected { get; set; } = string.Empty;
    public string Scr_3_VPN_B_Connected { get; set; } = string.Empty;
    public string GTFS_Message { get; set; } = string.Empty;
    public string GTFS_TripId { get; set; } = string.Empty;
    /// <summary>
    /// Latitude and longitude are kept as text, not numbers, so their table columns are string
    /// columns.
    /// </summary>
    public string GTFS_Latitude { get; set; } = string.Empty;
    public string GTFS_Longitude { get; set; } = string.Empty;
    /// <summary>
    /// The in-depot state is text as well, so its form depends on whatever value the filler writes.
    /// </summary>
    public string GTFS_InDepot { get; set; } = string.Empty;
    public string GTFS_RouteId { get; set; } = string.Empty;
    public string GTFS_RouteName { get; set; } = string.Empty;
}
