/*
 * One row of the maintenance dashboard: the vehicle's identity and configuration text, followed by
 * one status slot for each unit, monitor, camera and subsystem, where each slot holds a status
 * string and its messages.
 */
namespace Prireto.Evnolia.Services.API.Domain.Maintenance;

/// <summary>A vehicle's line on the maintenance dashboard: the status of each of its units.</summary>
public class MaintenanceDashboard
{
    public string? VehicleId { get; set; }
    public string? FleetId { get; set; }
    public string? Type { get; set; }
    public string? Concession { get; set; }
    public string? Config { get; set; }
    /// <summary>
    /// Every unit slot is nullable, so an absent unit is null rather than an empty CommonData;
    /// callers must check each slot before reading Status.
    /// </summary>
    public CommonData? SYSTEM_OK { get; set; }
    public CommonData? R1_RACK_ID1 { get; set; }
    public CommonData? R1_VCG_B8B { get; set; }
    public CommonData? R5_RACK_ID2 { get; set; }
    public CommonData? R5_SYS8_G3A { get; set; }
    public CommonData? R5_POE8_E4A { get; set; }
    public CommonData? R5_CPU_C9A { get; set; }
    public CommonData? R5_VCG_B8C { get; set; }
    public CommonData? R5_SSD_256G { get; set; }
    public CommonData? MONITOR_TFT1 { get; set; }
    public CommonData? MONITOR_TFT2 { get; set; }
    public CommonData? MONITOR_TFT3 { get; set; }
    public CommonData? MONITOR_TFT4 { get; set; }
    public CommonData? CAMERA_1 { get; set; }
    public CommonData? CAMERA_2 { get; set; }
    public CommonData? CAMERA_3 { get; set; }
    public CommonData? CAMERA_4 { get; set; }
    public CommonData? CAMERA_5 { get; set; }
    public CommonData? CAMERA_6 { get; set; }
    public CommonData? CAMERA_7 { get; set; }
    public CommonData? NDOV { get; set; }
    public CommonData? TFT { get; set; }
    public CommonData? CCTV { get; set; }
    public CommonData? WIFI { get; set; }
    public CommonData? GATEWAY { get; set; }
}

public class CommonData
{
    /// <summary>
    /// Status defaults to an empty string and Messages to an empty list, so neither is null in a
    /// newly created entry.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public List<string> Messages { get; set; } = [];
}
