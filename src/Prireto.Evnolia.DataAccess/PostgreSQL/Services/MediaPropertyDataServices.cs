/*
 * Maintains media properties in the public schema and returns them with their icon and image media
 * attached. Writes validate the name and category and copy the fields onto a new or tracked
 * entity. After saving, they read the row again through LoadAsync, so the reply has both
 * navigations filled. The public UpdateAsync and UpdateWithMappingAsync share one private update
 * that can also remove the property's object mappings in the same transaction.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Domain.Public;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>The media properties (what can be shown for a stop, with its icon and image) in the public schema.</summary>
public class MediaPropertyDataServices : IMediaPropertyDataServices
{
    private readonly IEvnoliaPublicDataContextFactory _dataContextFactory;
    private readonly ILogger<MediaPropertyDataServices> _logger;

    public MediaPropertyDataServices(IEvnoliaPublicDataContextFactory dataContextFactory,
        ILogger<MediaPropertyDataServices> logger)
    {
        _dataContextFactory = dataContextFactory;
        _logger = logger;
    }

    public async Task<Response<MediaProperty>> AddAsync(MediaProperty mediaProperty)
    {
        var error = Validate(mediaProperty);
        if (error is not null)
        {
            return Response<MediaProperty>.Error(error, nameof(AddAsync));
        }

        try
        {
            await using var context = _dataContextFactory.Create();
            // The caller's object is not added; its fields go onto a new entity, so its id and any
            // media navigations set on it are not written.
            var entity = Copy(mediaProperty, new MediaProperty());
            context.MediaProperties.Add(entity);
            await context.SaveChangesAsync();
            // The reread uses the same context with AsNoTracking and Include to fetch the icon and
            // image media. If it finds nothing, the saved entity is returned without them.
            return Response<MediaProperty>.Success(await LoadAsync(context, entity.Id) ?? entity, string.Empty,
                nameof(AddAsync));
        }
        catch (DbUpdateException ex)
        {
            _logger.LogError(ex, "Cannot add the media property {name}", mediaProperty.Name);
            return Response<MediaProperty>.Error(ex.InnerException?.Message ?? ex.Message, nameof(AddAsync));
        }
    }

    public async Task<Response<MediaProperty>> GetByIdAsync(long id)
    {
        await using var context = _dataContextFactory.Create();
        // A null from LoadAsync becomes a not-found Error.
        var mediaProperty = await LoadAsync(context, id);
        return mediaProperty is null
            ? Response<MediaProperty>.Error(NotFound(id), nameof(GetByIdAsync))
            : Response<MediaProperty>.Success(mediaProperty, string.Empty, nameof(GetByIdAsync));
    }

    public async Task<Response<bool>> DeleteAsync(long id)
    {
        // Its object mappings go with it (ON DELETE CASCADE).
        await using var context = _dataContextFactory.Create();
        // A single DELETE without loading the row; a count of 0 means no such id.
        var deleted = await context.MediaProperties.Where(x => x.Id == id).ExecuteDeleteAsync();
        return deleted > 0
            ? Response<bool>.Success(true, string.Empty, nameof(DeleteAsync))
            : Response<bool>.Error(NotFound(id), nameof(DeleteAsync));
    }

    public async Task<Response<IList<MediaProperty>>> GetAllAsync()
    {
        await using var context = _dataContextFactory.Create();
        // Both media references are included, so a property whose icon or image id is null comes
        // back with that navigation null.
        var mediaProperties = await context.MediaProperties.AsNoTracking()
            .Include(x => x.IconMedia)
            .Include(x => x.ImageMedia)
            .OrderBy(x => x.Id)
            .ToListAsync();
        return Response<IList<MediaProperty>>.Success(mediaProperties, string.Empty, nameof(GetAllAsync));
    }

    public Task<Response<MediaProperty>> UpdateAsync(long id, MediaProperty mediaProperty)
    {
        // Keeps the mappings and labels its responses with its own method name.
        return UpdateAsync(id, mediaProperty, false, nameof(UpdateAsync));
    }

    public Task<Response<MediaProperty>> UpdateWithMappingAsync(long id, MediaProperty mediaProperty, bool isRemoveMapping)
    {
        // Passes the caller's flag on, along with its own name, which labels every response.
        return UpdateAsync(id, mediaProperty, isRemoveMapping, nameof(UpdateWithMappingAsync));
    }

    /// <summary>Updates the property; with <paramref name="removeMappings"/> it is also taken off every object it was
    /// mapped to, in the same transaction.</summary>
    private async Task<Response<MediaProperty>> UpdateAsync(long id, MediaProperty mediaProperty, bool removeMappings,
        string method)
    {
        var error = Validate(mediaProperty);
        if (error is not null)
        {
            return Response<MediaProperty>.Error(error, method);
        }

        try
        {
            await using var context = _dataContextFactory.Create();
            // A return or exception before CommitAsync leaves the transaction uncommitted when it
            // is disposed, so neither the field update nor the mapping deletion is kept.
            await using var transaction = await context.Database.BeginTransactionAsync();
            var entity = await context.MediaProperties.FirstOrDefaultAsync(x => x.Id == id);
            if (entity is null)
            {
                return Response<MediaProperty>.Error(NotFound(id), method);
            }

            Copy(mediaProperty, entity);
            // Saved before the bulk delete, which runs as a separate SQL statement inside the same
            // transaction.
            await context.SaveChangesAsync();
            if (removeMappings)
            {
                // ExecuteDeleteAsync bypasses the change tracker and removes every mapping row
                // that points at this property.
                await context.MediaObjectMappings.Where(x => x.MediaPropertyId == id).ExecuteDeleteAsync();
            }

            await transaction.CommitAsync();
            // Detaches the tracked entity before the reply is read again through LoadAsync.
            context.ChangeTracker.Clear();
            return Response<MediaProperty>.Success(await LoadAsync(context, id) ?? entity, string.Empty, method);
        }
        catch (DbUpdateException ex)
        {
            _logger.LogError(ex, "Cannot update the media property {id}", id);
            return Response<MediaProperty>.Error(ex.InnerException?.Message ?? ex.Message, method);
        }
    }

    private static Task<MediaProperty?> LoadAsync(EvnoliaPublicDataContext context, long id)
    {
        // Read without tracking and with both media navigations included; null when the id is
        // unknown.
        return context.MediaProperties.AsNoTracking()
            .Include(x => x.IconMedia)
            .Include(x => x.ImageMedia)
            .FirstOrDefaultAsync(x => x.Id == id);
    }

    private static string NotFound(long id) => $"Media property {id} not found";

    private static string? Validate(MediaProperty mediaProperty)
    {
        // The name is checked before the category, and only the first failure is reported.
        if (string.IsNullOrWhiteSpace(mediaProperty.Name))
        {
            return "The media property name is required";
        }

        return string.IsNullOrWhiteSpace(mediaProperty.Category) ? "The media property category is required" : null;
    }

    /// <summary>Copies the stored fields (all but the id) of <paramref name="source"/> onto <paramref name="target"/>.</summary>
    private static MediaProperty Copy(MediaProperty source, MediaProperty target)
    {
        target.Category = source.Category;
        // Only the name is trimmed. Media are linked by id alone, and Description, IsActive,
        // latitude and longitude are always overwritten, so an update must send every field.
        target.Name = source.Name.Trim();
        target.Description = source.Description;
        target.IconMediaId = source.IconMediaId;
        target.ImageMediaId = source.ImageMediaId;
        target.Latitude = source.Latitude;
        target.Longitude = source.Longitude;
        target.IsActive = source.IsActive;
        return target;
    }
}
