/*
 * Holds one campaign-to-display assignment as plain values. The text fields default to empty
 * strings rather than null, while DeployedAt is nullable.
 */
namespace Prireto.Evnolia.Domain.Campaign;

/// <summary>The campaign deployed on a display of a vehicle.</summary>
public class DeviceCampaignInfo
{
    public string VehicleName { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string CampaignBusNo { get; set; } = string.Empty;
    public string CampaignKey { get; set; } = string.Empty;
    public string CampaignName { get; set; } = string.Empty;
    public int CampaignPriority { get; set; }
    public DateTime? DeployedAt { get; set; }
}
