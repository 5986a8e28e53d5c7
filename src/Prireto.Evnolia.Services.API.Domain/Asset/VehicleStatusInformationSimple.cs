/*
 * A flat status shape for one vehicle: commission and activity flags, R1 and R5 online flags, an
 * asset type and configuration table from the referenced namespace, and free-form string extras.
 */
using Prireto.Evnolia.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Domain.Asset;

public class VehicleStatusInformationSimple
{
    public string VehicleNo { get; set; } = string.Empty;
    public string? LicensePlate { get; set; }
    public bool IsCommissioned { get; set; }
    public AssetType? Asset { get; set; }
    public SystemConfigurationTable? ConfigTable { get; set; }
    public string GtfsStatus { get; set; } = string.Empty;
    public IList<MonitorInfo> MonitorInfo { get; set; } = [];
    public bool IsActive { get; set; }
    public bool IsOnlineR5 { get; set; }
    public bool IsOnlineR1 { get; set; }
    /// <summary>
    /// Text that goes with IsOnlineR1; it is null when no description is set.
    /// </summary>
    public string? IsOnlineR1Description { get; set; }
    public DateTime? LastOnline { get; set; }
    public IDictionary<string, string> AdditionalInfos { get; set; } = new Dictionary<string, string>();
}
