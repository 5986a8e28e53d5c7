namespace Prireto.Evnolia.DataAccess.Domain.Campaign;

/// <summary>A campaign of the portal.</summary>
public class CampaignDto
{
}
