/*
 * Loads campaigns, by ids or all, and adds activity log entries or reads the last one of a subject
 * type, which may be null.
 */
using Prireto.Evnolia.DataAccess.Domain.Campaign;
using Prireto.Evnolia.Domain.Portal;

namespace Prireto.Evnolia.DataAccess.Interfaces;

public interface IEvnoliaPortalDataServices
{
    Task<IEnumerable<CampaignDto>> LoadCampaignByIdsAsync(IList<string> campaignIds);
    Task<IEnumerable<CampaignDto>> LoadAllCampaignAsync();
    Task AddActivityLogAsync(ActivityLog activityLog);
    Task<ActivityLog?> GetLastLogByTypeAsync(string subjectType);
}
