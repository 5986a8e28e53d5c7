/*
 * Contract for campaign type labels by language, default "en", and for loading campaign DTOs by
 * ids or all at once.
 */
using Prireto.Evnolia.DataAccess.Domain.Campaign;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface ICampaignServices
{
    Dictionary<string, string> GetCampaignTypes(string lang = "en");
    Task<IList<CampaignDto>> LoadCampaignsByIdsAsync(IList<string> campaignIds);
    Task<IList<CampaignDto>> LoadAllAsync();
}
