/*
 * The combined dashboard status of one vehicle: R1 and R5 online flags and addresses, lists of
 * monitors, system heartbeats and alerts, and an asset type. It also holds the filter a caller
 * sends, in which every member is nullable so that each criterion can be left out.
 */
using Prireto.Evnolia.Services.API.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Domain.Dashboard.Vehicle;

/// <summary>A vehicle's status combined from heartbeats, alerts, VPN, OpenWisp, router and GTFS.</summary>
public class VehicleStatusCombinedResponse
{
    public string VehicleNo { get; set; } = string.Empty;
    public string VehicleName { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool IsOnlineR1 { get; set; }
    public string R1IPAddress { get; set; } = string.Empty;
    public bool IsOnlineR5 { get; set; }
    public string R5IPAddress { get; set; } = string.Empty;
    public string GtfsStatus { get; set; } = string.Empty;
    public DateTime? LastOnline { get; set; }
    public IList<MonitorStatusInfo> Monitors { get; set; } = [];
    public IList<SystemHeartbeatInfo> SystemHeartbeats { get; set; } = [];
    public IList<AlertInfo> Alerts { get; set; } = [];
    /// <summary>
    /// Starts as a new AssetType, so Asset is non-null by default.
    /// </summary>
    public AssetType Asset { get; set; } = new();
    public string Concession { get; set; } = string.Empty;
    public int AssetId { get; set; }
    /// <summary>
    /// The values are of type object, unlike the string-to-string extras of the simple status
    /// shape, so a value of any type fits.
    /// </summary>
    public IDictionary<string, object> AdditionalInfos { get; set; } = new Dictionary<string, object>();
}

public class VehicleStatusFilter
{
    public string? VehicleName { get; set; }
    public bool? IsActive { get; set; }
    public int? ConfigId { get; set; }
    public int? ConcessionId { get; set; }
    public DateTime? LastOnline { get; set; }
    public string? GtfsStatus { get; set; }
}
