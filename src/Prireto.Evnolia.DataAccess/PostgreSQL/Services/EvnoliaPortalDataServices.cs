/*
 * Reads campaigns and writes and reads activity log entries in the portal schema, opening one
 * context per method and disposing it on return. Reads use AsNoTracking and a fixed order. No
 * method catches exceptions, so database failures reach the caller.
 */
using Microsoft.EntityFrameworkCore;
using Prireto.Evnolia.DataAccess.Domain.Campaign;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Domain.Portal;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>The portal schema: the campaigns and the activity log.</summary>
public class EvnoliaPortalDataServices : IEvnoliaPortalDataServices
{
    private readonly IEvnoliaPortalDataContextFactory _dataContextFactory;

    public EvnoliaPortalDataServices(IEvnoliaPortalDataContextFactory dataContextFactory)
    {
        _dataContextFactory = dataContextFactory;
    }

    public async Task<IEnumerable<CampaignDto>> LoadCampaignByIdsAsync(IList<string> campaignIds)
    {
        // An empty id list returns at once without opening a connection.
        if (campaignIds.Count == 0)
        {
            return [];
        }

        // Duplicate ids are removed before they go into the SQL IN list; each matching campaign is
        // returned once.
        var ids = campaignIds.Distinct().ToList();
        await using var context = _dataContextFactory.Create();
        // Sorting by name and then id gives a stable order when two campaigns share a name.
        return await context.Campaigns.AsNoTracking()
            .Where(x => ids.Contains(x.Id))
            .OrderBy(x => x.Name)
            .ThenBy(x => x.Id)
            .ToListAsync();
    }

    public async Task<IEnumerable<CampaignDto>> LoadAllCampaignAsync()
    {
        await using var context = _dataContextFactory.Create();
        return await context.Campaigns.AsNoTracking()
            .OrderBy(x => x.Name)
            .ThenBy(x => x.Id)
            .ToListAsync();
    }

    public async Task AddActivityLogAsync(ActivityLog activityLog)
    {
        await using var context = _dataContextFactory.Create();
        context.ActivityLogs.Add(activityLog);
        // The entry is inserted as given; SaveChangesAsync writes it before the method returns.
        await context.SaveChangesAsync();
    }

    /// <summary>The newest entry of the log with the subject type; null when there is none.</summary>
    public async Task<ActivityLog?> GetLastLogByTypeAsync(string subjectType)
    {
        await using var context = _dataContextFactory.Create();
        // Id is read through EF.Property and breaks ties: of two entries with the same CreatedAt
        // and ids 7 and 9, the one with id 9 is returned.
        return await context.ActivityLogs.AsNoTracking()
            .Where(x => x.SubjectType == subjectType)
            .OrderByDescending(x => x.CreatedAt)
            .ThenByDescending(x => EF.Property<long>(x, "Id"))
            .FirstOrDefaultAsync();
    }
}
