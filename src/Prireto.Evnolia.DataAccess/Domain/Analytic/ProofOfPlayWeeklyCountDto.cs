namespace Prireto.Evnolia.DataAccess.Domain.Analytic;

/// <summary>The number of plays of a campaign in the current and in the last week.</summary>
public class ProofOfPlayWeeklyCountDto
{
    public string CampaignId { get; set; } = string.Empty;
    public int CurrentWeek { get; set; }
    public int LastWeek { get; set; }
}
