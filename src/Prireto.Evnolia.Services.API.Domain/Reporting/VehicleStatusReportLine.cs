namespace Prireto.Evnolia.Services.API.Domain.Reporting;

/// <summary>
/// A line of the equipment status report: a vehicle with, for each of its screens (mon-1 to mon-3), the address of its
/// VPN tunnel and the modules the screen delivers (empty when it has no tunnel or cannot be reached).
/// </summary>
public class VehicleStatusReportLine
{
    public string VehicleName { get; set; } = string.Empty;
    public string VehicleNo { get; set; } = string.Empty;
    public string VehicleBrand { get; set; } = string.Empty;
    public DateTime? CommissioningDate { get; set; }
    public bool IsOnline { get; set; }
    public bool IsActive { get; set; }
    public int DeviceCount { get; set; }
    public string Scr_1_Address { get; set; } = string.Empty;
    public string Scr_1_Modules { get; set; } = string.Empty;
    public string Scr_2_Address { get; set; } = string.Empty;
    public string Scr_2_Modules { get; set; } = string.Empty;
    public string Scr_3_Address { get; set; } = string.Empty;
    public string Scr_3_Modules { get; set; } = string.Empty;
}
