namespace Prireto.Evnolia.Domain.Portal;

public class ProofOfPlayDashboardFilterParams
{
    public string? Campaign { get; set; }
    public string? VehicleId { get; set; }
    public string? CampaignType { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}
