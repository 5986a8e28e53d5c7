/*
 * Keeps the rows that link media properties to entities, stops by default, in the public data
 * context. Every write first checks that each referenced media property exists and returns Error
 * without changes if one does not. It then changes the mappings inside one transaction, so deletes
 * and inserts commit together. Reads go through Query, which matches the entity type without case
 * and includes each property with its icon and image media. A DbUpdateException is logged and
 * returned as Error; other exceptions reach the caller.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Domain.Public;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>
/// The media properties mapped to objects (stops), in order, in the public schema. Every change of a mapping row
/// raises NOTIFY media_object_mapping_update, on which the stop property cache reloads.
/// </summary>
public class MediaObjectMappingDataServices : IMediaObjectMappingDataServices
{
    /// <summary>The entity type of the objects the program maps properties to.</summary>
    private const string StopEntityType = "Stop";

    private readonly IEvnoliaPublicDataContextFactory _dataContextFactory;
    private readonly ILogger<MediaObjectMappingDataServices> _logger;

    public MediaObjectMappingDataServices(IEvnoliaPublicDataContextFactory dataContextFactory,
        ILogger<MediaObjectMappingDataServices> logger)
    {
        _dataContextFactory = dataContextFactory;
        _logger = logger;
    }

    /// <summary>Replaces the mappings of the object <paramref name="id"/> (of the mappings' entity type, a stop when the
    /// list is empty) by <paramref name="mappings"/>.</summary>
    public async Task<Response<bool>> UpdateAsync(string id, List<MediaObjectMapping> mappings)
    {
        // A blank id is refused before any database work.
        if (string.IsNullOrWhiteSpace(id))
        {
            return Response<bool>.Error("The object id is required", nameof(UpdateAsync));
        }

        // A blank entity type counts as Stop, the same default the insert below uses, so the
        // delete covers every type that is added back. For example, the types "", "Stop" and
        // "Line" give ["Stop", "Line"].
        var entityTypes = mappings.Select(x => string.IsNullOrWhiteSpace(x.EntityType) ? StopEntityType : x.EntityType)
            .Distinct()
            .ToList();
        // With no mappings, only the object's Stop rows are deleted and nothing is inserted, so
        // the stop is cleared.
        if (entityTypes.Count == 0)
        {
            entityTypes.Add(StopEntityType);
        }

        try
        {
            await using var context = _dataContextFactory.Create();
            var propertyIds = mappings.Select(x => x.MediaPropertyId).Distinct().ToList();
            // For example, if ids 3 and 7 are asked for and only 3 exists, the result is Error
            // "Media property 7 not found" and nothing is deleted.
            var knownIds = await context.MediaProperties.Where(x => propertyIds.Contains(x.Id)).Select(x => x.Id)
                .ToListAsync();
            var unknownIds = propertyIds.Except(knownIds).ToList();
            if (unknownIds.Count > 0)
            {
                return Response<bool>.Error($"Media property {string.Join(", ", unknownIds)} not found", nameof(UpdateAsync));
            }

            // ExecuteDeleteAsync runs at once, outside the change tracker. The transaction ties it
            // to the inserts of SaveChangesAsync, and if that throws, disposing the transaction
            // without a commit rolls the delete back.
            await using var transaction = await context.Database.BeginTransactionAsync();
            await context.MediaObjectMappings
                .Where(x => x.EntityId == id && entityTypes.Contains(x.EntityType))
                .ExecuteDeleteAsync();
            // Fresh entities are built, so any Id on the caller's mappings is not used. Sequence
            // and IsVisible are taken as given.
            context.MediaObjectMappings.AddRange(mappings.Select(x => new MediaObjectMapping
            {
                EntityType = string.IsNullOrWhiteSpace(x.EntityType) ? StopEntityType : x.EntityType,
                EntityId = id,
                MediaPropertyId = x.MediaPropertyId,
                Sequence = x.Sequence,
                IsVisible = x.IsVisible
            }));
            await context.SaveChangesAsync();
            await transaction.CommitAsync();
            return Response<bool>.Success(true, string.Empty, nameof(UpdateAsync));
        }
        catch (DbUpdateException ex)
        {
            _logger.LogError(ex, "Cannot update the media object mappings of {id}", id);
            // The inner exception usually carries the database's own error text.
            return Response<bool>.Error(ex.InnerException?.Message ?? ex.Message, nameof(UpdateAsync));
        }
    }

    public async Task<Response<bool>> DeleteAsync(int id)
    {
        await using var context = _dataContextFactory.Create();
        // ExecuteDeleteAsync returns the number of rows deleted, and 0 means no such mapping.
        var deleted = await context.MediaObjectMappings.Where(x => x.Id == id).ExecuteDeleteAsync();
        return deleted > 0
            ? Response<bool>.Success(true, string.Empty, nameof(DeleteAsync))
            : Response<bool>.Error($"Media object mapping {id} not found", nameof(DeleteAsync));
    }

    public async Task<Response<IList<MediaObjectMapping>>> GetAllAsync(string entityType)
    {
        await using var context = _dataContextFactory.Create();
        // The Id sort breaks ties between mappings with the same sequence, so the order is stable.
        var mappings = await Query(context, entityType)
            .OrderBy(x => x.EntityId)
            .ThenBy(x => x.Sequence)
            .ThenBy(x => x.Id)
            .ToListAsync();
        return Response<IList<MediaObjectMapping>>.Success(mappings, string.Empty, nameof(GetAllAsync));
    }

    public async Task<Response<IList<MediaObjectMapping>>> GetByEntityIdAsync(string entityId, string entityType)
    {
        await using var context = _dataContextFactory.Create();
        var mappings = await Query(context, entityType)
            .Where(x => x.EntityId == entityId)
            .OrderBy(x => x.Sequence)
            .ThenBy(x => x.Id)
            .ToListAsync();
        return Response<IList<MediaObjectMapping>>.Success(mappings, string.Empty, nameof(GetByEntityIdAsync));
    }

    /// <summary>
    /// Gives each stop of the uploaded sheet exactly the listed properties, in the listed order (a property the stop
    /// had keeps its visibility; new ones are visible; an empty list clears the stop), all in one transaction.
    /// </summary>
    public async Task<Response<List<BulkUploadStopUpdateResult>>> ProcessAndUpdateStopsWithTransaction(
        List<BulkUploadStopExcelData> data)
    {
        // Rows without a stop id are skipped and get no result entry.
        var rows = data.Where(x => !string.IsNullOrWhiteSpace(x.StopId)).ToList();
        var parsed = new List<(string StopId, List<long> PropertyIds)>();
        foreach (var row in rows)
        {
            var propertyIds = new List<long>();
            foreach (var text in row.PropertyIds)
            {
                // One id that is not a number fails the whole upload before the database is
                // touched.
                if (!long.TryParse(text.Trim(), out var propertyId))
                {
                    return Response<List<BulkUploadStopUpdateResult>>.Error([],
                        $"Row {row.RowNumber}: '{text}' is not a media property id", nameof(ProcessAndUpdateStopsWithTransaction));
                }

                // Duplicates keep their first position. For example, "5, 2, 5" gives [5, 2].
                if (!propertyIds.Contains(propertyId))
                {
                    propertyIds.Add(propertyId);
                }
            }

            // If a stop appears in two rows, it ends with the properties of its last row, because
            // Local also holds the rows added for the earlier one.
            parsed.Add((row.StopId.Trim(), propertyIds));
        }

        try
        {
            await using var context = _dataContextFactory.Create();
            var allPropertyIds = parsed.SelectMany(x => x.PropertyIds).Distinct().ToList();
            var knownIds = await context.MediaProperties.Where(x => allPropertyIds.Contains(x.Id)).Select(x => x.Id)
                .ToListAsync();
            var unknownIds = allPropertyIds.Except(knownIds).ToList();
            if (unknownIds.Count > 0)
            {
                return Response<List<BulkUploadStopUpdateResult>>.Error([],
                    $"Media property {string.Join(", ", unknownIds)} not found", nameof(ProcessAndUpdateStopsWithTransaction));
            }

            var stopIds = parsed.Select(x => x.StopId).Distinct().ToList();
            await using var transaction = await context.Database.BeginTransactionAsync();
            // These rows are loaded tracked so they appear in Local below and can be removed or
            // given a new sequence.
            var existing = await context.MediaObjectMappings
                .Where(x => x.EntityType == StopEntityType && stopIds.Contains(x.EntityId))
                .ToListAsync();
            var results = new List<BulkUploadStopUpdateResult>();
            foreach (var (stopId, propertyIds) in parsed)
            {
                // Local is read instead of the database so that changes already made for an
                // earlier row of the same stop are seen.
                var current = context.MediaObjectMappings.Local
                    .Where(x => x.EntityType == StopEntityType && x.EntityId == stopId).ToList();
                // Removing a row that was only added earlier in this call detaches it rather than
                // deleting anything.
                context.MediaObjectMappings.RemoveRange(current.Where(x => !propertyIds.Contains(x.MediaPropertyId)));
                // The sequence is the position in the list, starting at 0. For example, [5, 2]
                // gives property 5 sequence 0 and property 2 sequence 1.
                for (var sequence = 0; sequence < propertyIds.Count; sequence++)
                {
                    var mapping = current.FirstOrDefault(x => x.MediaPropertyId == propertyIds[sequence]);
                    if (mapping is null)
                    {
                        context.MediaObjectMappings.Add(new MediaObjectMapping
                        {
                            EntityType = StopEntityType,
                            EntityId = stopId,
                            MediaPropertyId = propertyIds[sequence],
                            Sequence = sequence,
                            IsVisible = true
                        });
                    }
                    else
                    {
                        // A kept mapping keeps its IsVisible; only its position changes.
                        mapping.Sequence = sequence;
                    }
                }

                // There is one success entry per parsed row, in row order.
                results.Add(new BulkUploadStopUpdateResult { IsSuccess = true });
            }

            // A single SaveChangesAsync sends every delete, update and insert of the upload, and
            // the commit follows only if all of them succeed.
            await context.SaveChangesAsync();
            await transaction.CommitAsync();
            return Response<List<BulkUploadStopUpdateResult>>.Success(results, string.Empty,
                nameof(ProcessAndUpdateStopsWithTransaction));
        }
        catch (DbUpdateException ex)
        {
            _logger.LogError(ex, "Cannot update the media properties of {count} stops", parsed.Count);
            return Response<List<BulkUploadStopUpdateResult>>.Error([], ex.InnerException?.Message ?? ex.Message,
                nameof(ProcessAndUpdateStopsWithTransaction));
        }
    }

    /// <summary>The mappings of an entity type (compared without case) with their properties, icons and images.</summary>
    private static IQueryable<MediaObjectMapping> Query(EvnoliaPublicDataContext context, string entityType)
    {
        // Both sides are lower-cased, so "stop" and "Stop" match the same rows.
        var type = entityType.ToLower();
        return context.MediaObjectMappings.AsNoTracking()
            .Include(x => x.MediaProperty).ThenInclude(x => x.IconMedia)
            .Include(x => x.MediaProperty).ThenInclude(x => x.ImageMedia)
            .Where(x => x.EntityType.ToLower() == type);
    }
}
