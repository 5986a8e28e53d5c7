/*
 * Reads and stores proof-of-play records. Both dashboard queries pass the filter parameters
 * through Filter to build Where clauses. They then load every matching row or group and cut one
 * page in memory with Page, so TotalCount and the grouped totals cover all matches, not just the
 * page. CreateAsync validates the batch, keeps one play per id, inserts only ids not stored yet
 * and passes names and times through Normalize before saving. GetWeeklyPlayCountsAsync counts each
 * campaign's plays over two Monday-based weeks.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Evnolia.DataAccess.Domain.Analytic;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Domain.Portal;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>
/// The proofs of play of the campaigns shown on the vehicles' displays (evnolia schema). The dashboard filters take
/// a campaign (its id or name), a vehicle, a campaign type and a period of start times: a start date from its
/// moment on, an end date without time of day up to the end of that day. Times are UTC.
/// </summary>
public class ProofOfPlayDataServices : IProofOfPlayDataServices
{
    private readonly IEvnoliaDataContextFactory _dataContextFactory;
    private readonly ILogger<ProofOfPlayDataServices> _logger;

    public ProofOfPlayDataServices(IEvnoliaDataContextFactory dataContextFactory, ILogger<ProofOfPlayDataServices> logger)
    {
        _dataContextFactory = dataContextFactory;
        _logger = logger;
    }

    /// <summary>The page of the plays that match the filters, newest first.</summary>
    public async Task<PagedResult<ProofOfPlayDashboardData>> GetProofOfPlayDataAsync(ProofOfPlayDashboardFilterParams filters)
    {
        // Each call creates and disposes its own context; this method returns no Response, so a
        // failing query surfaces as an exception.
        await using var context = _dataContextFactory.Create();
        // ThenBy(Id) breaks ties between equal start times, so the same filters give the same page
        // every time.
        var plays = await Filter(context.ProofOfPlays.AsNoTracking(), filters)
            .OrderByDescending(x => x.StartTime)
            .ThenBy(x => x.Id)
            .ToListAsync();

        var items = plays.Select(x => new ProofOfPlayDashboardData
        {
            VehicleId = x.VehicleId,
            Display = x.WindowPlayed,
            CampaignId = x.CampaignId,
            CampaignName = x.CampaignName,
            CampaignType = x.CampaignType,
            WindowPlayed = x.WindowPlayed,
            ContentSource = x.ContentSource,
            StartTimeUtc = x.StartTime,
            StopTimeUtc = x.StopTime,
            TotalSeconds = PlayedSeconds(x),
            StartGps = x.StartGps,
            StopGps = x.StopGps,
            StopPointStart = x.StopPointStart,
            StopPointStop = x.StopPointStop,
            RouteLine = x.RouteLine,
            RouteColor = x.RouteColor
        }).ToList();

        return Page(items, filters);
    }

    /// <summary>The page of the plays that match the filters grouped by vehicle, campaign, window and content: their
    /// first start and last stop (Unix seconds), routes, count and played seconds; with the totals of every group.</summary>
    public async Task<PagedResult<ProofOfPlayGroupedResultDto>> GetProofOfPlayGroupedAsync(ProofOfPlayDashboardFilterParams filters)
    {
        await using var context = _dataContextFactory.Create();
        // Grouping and all aggregates are part of the query sent to the database; only the grouped
        // rows come back.
        var groups = await Filter(context.ProofOfPlays.AsNoTracking(), filters)
            .GroupBy(x => new { x.VehicleId, x.CampaignId, x.WindowPlayed, x.ContentSource })
            .Select(g => new
            {
                g.Key.VehicleId,
                g.Key.CampaignId,
                g.Key.WindowPlayed,
                g.Key.ContentSource,
                MinStart = g.Min(x => x.StartTime),
                MaxStop = g.Max(x => x.StopTime),
                RouteLines = string.Join(", ", g.Where(x => x.RouteLine != "").Select(x => x.RouteLine).Distinct()),
                RouteColors = string.Join(", ", g.Where(x => x.RouteColor != "").Select(x => x.RouteColor).Distinct()),
                TotalPlayed = g.LongCount(),
                TotalSeconds = g.Sum(x => x.StopTime > x.StartTime ? (x.StopTime - x.StartTime).TotalSeconds : 0)
            })
            .OrderBy(x => x.CampaignId)
            .ThenBy(x => x.VehicleId)
            .ThenBy(x => x.WindowPlayed)
            .ThenBy(x => x.ContentSource)
            .ToListAsync();

        var items = groups.Select(x => new ProofOfPlayGroupedResultDto
        {
            VehicleId = x.VehicleId,
            CampaignId = x.CampaignId,
            WindowPlayed = x.WindowPlayed,
            ContentSource = x.ContentSource,
            MinStartDate = new DateTimeOffset(DateTime.SpecifyKind(x.MinStart, DateTimeKind.Utc)).ToUnixTimeSeconds(),
            MaxStopDate = new DateTimeOffset(DateTime.SpecifyKind(x.MaxStop, DateTimeKind.Utc)).ToUnixTimeSeconds(),
            RouteLines = x.RouteLines,
            RouteColors = x.RouteColors,
            TotalPlayed = x.TotalPlayed,
            TotalSeconds = x.TotalSeconds
        }).ToList();

        var page = Page(items, filters);
        // These totals add up all groups in items, not only the ones on the returned page.
        page.TotalPlayed = items.Sum(x => x.TotalPlayed);
        page.TotalVehicles = items.Select(x => x.VehicleId).Distinct().Count();
        // Seconds are doubles, so the hours keep their fraction; for example, 5400 seconds give
        // 1.5.
        page.TotalHours = items.Sum(x => x.TotalSeconds) / 3600;
        return page;
    }

    /// <summary>Stores the plays that are not stored yet. Every play whose id is stored afterwards (also one sent
    /// before) is in the success ids, so a vehicle that sends a play again gets it confirmed.</summary>
    public async Task<Response<ProofOfPlayCreateResultDto>> CreateAsync(List<ProofOfPlayDto> proofOfPlays)
    {
        // One play without an id, vehicle id or campaign id rejects the whole batch before any
        // database access.
        var invalid = proofOfPlays.FirstOrDefault(x =>
            string.IsNullOrWhiteSpace(x.Id) || string.IsNullOrWhiteSpace(x.VehicleId) || string.IsNullOrWhiteSpace(x.CampaignId));
        if (invalid is not null)
        {
            return Response<ProofOfPlayCreateResultDto>.Error(
                $"The proof of play '{invalid.Id}' needs its id, vehicle id and campaign id", nameof(CreateAsync));
        }

        // Plays with the same id in one batch collapse to the last one sent; GroupBy keeps the
        // order in which each id first appeared.
        var plays = proofOfPlays.GroupBy(x => x.Id).Select(g => g.Last()).ToList();
        if (plays.Count == 0)
        {
            // Only an empty input list gets here, since every play that passed validation has an
            // id.
            return Response<ProofOfPlayCreateResultDto>.Success(new ProofOfPlayCreateResultDto(), string.Empty, nameof(CreateAsync));
        }

        try
        {
            await using var context = _dataContextFactory.Create();
            var ids = plays.Select(x => x.Id).ToList();
            // A single query finds which of the batch ids are already stored; Contains over the
            // list becomes one set test in SQL.
            var stored = await context.ProofOfPlays.Where(x => ids.Contains(x.Id)).Select(x => x.Id).ToListAsync();
            // Normalize changes the caller's own dto objects, and those same objects are added as
            // the new entities.
            var added = plays.Where(x => !stored.Contains(x.Id)).Select(Normalize).ToList();
            context.ProofOfPlays.AddRange(added);
            await context.SaveChangesAsync();

            _logger.LogDebug("{added} proofs of play stored, {known} already stored", added.Count, stored.Count);
            return Response<ProofOfPlayCreateResultDto>.Success(new ProofOfPlayCreateResultDto { SuccessIds = ids },
                string.Empty, nameof(CreateAsync));
        }
        catch (DbUpdateException ex)
        {
            _logger.LogError(ex, "Cannot store {count} proofs of play", plays.Count);
            return Response<ProofOfPlayCreateResultDto>.Error(ex.InnerException?.Message ?? ex.Message, nameof(CreateAsync));
        }
    }

    /// <summary>The plays of each campaign that played in the current or the last week (weeks start on Monday, UTC).</summary>
    public async Task<Response<IList<ProofOfPlayWeeklyCountDto>>> GetWeeklyPlayCountsAsync()
    {
        var today = DateTime.UtcNow.Date;
        // Days back to Monday: Sunday (0) gives (0+6)%7 = 6, Monday gives 0 and Wednesday (3)
        // gives 2.
        var currentWeekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        var lastWeekStart = currentWeekStart.AddDays(-7);
        var nextWeekStart = currentWeekStart.AddDays(7);

        await using var context = _dataContextFactory.Create();
        // One range covers both weeks; inside each campaign group the counts split at
        // currentWeekStart.
        var counts = await context.ProofOfPlays.AsNoTracking()
            .Where(x => x.StartTime >= lastWeekStart && x.StartTime < nextWeekStart)
            .GroupBy(x => x.CampaignId)
            .Select(g => new ProofOfPlayWeeklyCountDto
            {
                CampaignId = g.Key,
                CurrentWeek = g.Count(x => x.StartTime >= currentWeekStart),
                LastWeek = g.Count(x => x.StartTime < currentWeekStart)
            })
            .OrderBy(x => x.CampaignId)
            .ToListAsync();

        return Response<IList<ProofOfPlayWeeklyCountDto>>.Success(counts, string.Empty, nameof(GetWeeklyPlayCountsAsync));
    }

    private static IQueryable<ProofOfPlayDto> Filter(IQueryable<ProofOfPlayDto> query, ProofOfPlayDashboardFilterParams filters)
    {
        // The trimmed campaign text must equal the campaign id or the campaign name exactly.
        if (!string.IsNullOrWhiteSpace(filters.Campaign))
        {
            var campaign = filters.Campaign.Trim();
            query = query.Where(x => x.CampaignId == campaign || x.CampaignName == campaign);
        }

        if (!string.IsNullOrWhiteSpace(filters.VehicleId))
        {
            var vehicleId = filters.VehicleId.Trim();
            query = query.Where(x => x.VehicleId == vehicleId);
        }

        if (!string.IsNullOrWhiteSpace(filters.CampaignType))
        {
            var campaignType = filters.CampaignType.Trim();
            query = query.Where(x => x.CampaignType == campaignType);
        }

        // The property pattern binds the nullable's value; with no start date, no lower bound is
        // applied.
        if (filters.StartDate is { } startDate)
        {
            var start = UtcDateTimeConverter.ToUtc(startDate);
            query = query.Where(x => x.StartTime >= start);
        }

        if (filters.EndDate is { } endDate)
        {
            // An end at midnight stands for the whole day: the bound moves to the next midnight
            // and the test is strict. An end with a time of day, such as 14:30, is inclusive.
            var end = UtcDateTimeConverter.ToUtc(endDate.TimeOfDay == TimeSpan.Zero ? endDate.AddDays(1) : endDate);
            query = endDate.TimeOfDay == TimeSpan.Zero
                ? query.Where(x => x.StartTime < end)
                : query.Where(x => x.StartTime <= end);
        }

        return query;
    }

    private static ProofOfPlayDto Normalize(ProofOfPlayDto play)
    {
        // A missing campaign name is stored as an empty string; both times pass through
        // UtcDateTimeConverter.ToUtc before saving.
        play.CampaignName ??= string.Empty;
        play.StartTime = UtcDateTimeConverter.ToUtc(play.StartTime);
        play.StopTime = UtcDateTimeConverter.ToUtc(play.StopTime);
        return play;
    }

    private static double PlayedSeconds(ProofOfPlayDto play)
    {
        return play.StopTime > play.StartTime ? (play.StopTime - play.StartTime).TotalSeconds : 0;
    }

    /// <summary>
    /// Page numbers below 1 become 1, and a size of zero or less takes the PaginationParams
    /// default; for example, page 3 with size 20 skips 40 items, and a page past the end gives no
    /// items but the full TotalCount.
    /// </summary>
    private static PagedResult<T> Page<T>(IList<T> items, PaginationParams page)
    {
        var pageNumber = Math.Max(1, page.PageNumber);
        var pageSize = page.PageSize > 0 ? page.PageSize : new PaginationParams().PageSize;
        return new PagedResult<T>
        {
            Items = items.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToList(),
            TotalCount = items.Count, PageNumber = pageNumber, PageSize = pageSize
        };
    }
}
