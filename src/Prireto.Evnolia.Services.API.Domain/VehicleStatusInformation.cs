/*
 * Plain data shapes for one vehicle's status record. VehicleStatusInformation holds identity,
 * operator, online and active flags, an optional GtfsInfo and three lists, while GtfsInfo,
 * VehicleTicket and CampaignInfo describe what those members hold. No type has behaviour. Every
 * non-nullable string defaults to empty and every list to a new empty collection, so a freshly
 * built record never yields null for them.
 */
namespace Prireto.Evnolia.Services.API.Domain;

/// <summary>The status of an onboarded vehicle: its devices, tickets, campaigns and GTFS position.</summary>
public class VehicleStatusInformation
{
    public string Id { get; set; } = string.Empty;
    public string VehicleId { get; set; } = string.Empty;
    public string VehicleNo { get; set; } = string.Empty;
    public string VehicleName { get; set; } = string.Empty;
    public int OperatorId { get; set; }
    public string OperatorKey { get; set; } = string.Empty;
    public DateTime? CommissioningDate { get; set; }
    public string VehicleBrand { get; set; } = string.Empty;
    /// <summary>
    /// DeviceCount is stored on its own. Nothing here ties it to the size of ConnectedDevices, so
    /// the two can differ.
    /// </summary>
    public int DeviceCount { get; set; }
    public bool IsOnline { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// HasGtfsInfo is an independent flag, not computed from GtfsInfo, so a reader checking one
    /// should not assume the other matches.
    /// </summary>
    public bool HasGtfsInfo { get; set; }
    public GtfsInfo? GtfsInfo { get; set; }
    public IList<ConnectedDeviceStatus> ConnectedDevices { get; set; } = [];
    public IList<VehicleTicket> Tickets { get; set; } = [];
    public IList<CampaignInfo> CampaignInfo { get; set; } = [];
}

public class GtfsInfo
{
    public string StopId { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string TripId { get; set; } = string.Empty;
    public string RouteId { get; set; } = string.Empty;
    public string? RouteShortName { get; set; }
    public bool AtDepot { get; set; }
    public string? Message { get; set; }
}

public class VehicleTicket
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Subject { get; set; }
    public string Description { get; set; } = string.Empty;
    public string? IncidentDescription { get; set; }
    public string? Status { get; set; }
    public string? CreatedBy { get; set; }
    public string? Assignee { get; set; }
    public DateTime? DateTimeOpened { get; set; }
    public DateTime? DateTimeClosed { get; set; }
    public DateTime? LastUpdate { get; set; }
}

public class CampaignInfo
{
    public string DeviceName { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Priority { get; set; }
    public DateTime? DeployedAt { get; set; }
}
