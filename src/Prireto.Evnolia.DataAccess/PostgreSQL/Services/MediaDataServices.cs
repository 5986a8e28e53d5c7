/*
 * Adds, updates, deletes and reads media rows in the public schema, with each method using its own
 * context. Add and update first run Validate, which gives the first missing required field as the
 * error text. They then move the fields through Copy, so an id on the caller's object is never
 * written. Only DbUpdateException becomes an Error response; reads and deletes let database
 * failures propagate.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Domain.Public;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>The uploaded media (icons, pictures, videos) in the public schema.</summary>
public class MediaDataServices : IMediaDataServices
{
    private readonly IEvnoliaPublicDataContextFactory _dataContextFactory;
    private readonly ILogger<MediaDataServices> _logger;

    public MediaDataServices(IEvnoliaPublicDataContextFactory dataContextFactory, ILogger<MediaDataServices> logger)
    {
        _dataContextFactory = dataContextFactory;
        _logger = logger;
    }

    public async Task<Response<Media>> AddAsync(Media media)
    {
        var error = Validate(media);
        if (error is not null)
        {
            return Response<Media>.Error(error, nameof(AddAsync));
        }

        try
        {
            await using var context = _dataContextFactory.Create();
            // A new Media is filled instead of adding the caller's object, so any id on the
            // argument is ignored.
            var entity = Copy(media, new Media());
            context.Media.Add(entity);
            await context.SaveChangesAsync();
            return Response<Media>.Success(entity, string.Empty, nameof(AddAsync));
        }
        catch (DbUpdateException ex)
        {
            _logger.LogError(ex, "Cannot add the media {name}", media.Name);
            // The inner exception's message, when there is one, is returned instead of the update
            // exception's own.
            return Response<Media>.Error(ex.InnerException?.Message ?? ex.Message, nameof(AddAsync));
        }
    }

    public async Task<Response<bool>> DeleteAsync(long id)
    {
        await using var context = _dataContextFactory.Create();
        // ExecuteDeleteAsync sends one DELETE without loading the row, and its count shows whether
        // the id existed: 0 becomes a not-found Error.
        var deleted = await context.Media.Where(x => x.Id == id).ExecuteDeleteAsync();
        return deleted > 0
            ? Response<bool>.Success(true, string.Empty, nameof(DeleteAsync))
            : Response<bool>.Error(NotFound(id), nameof(DeleteAsync));
    }

    public async Task<Response<IList<Media>>> GetAllAsync()
    {
        await using var context = _dataContextFactory.Create();
        // Ordered by id; an empty table gives a successful empty list.
        var media = await context.Media.AsNoTracking().OrderBy(x => x.Id).ToListAsync();
        return Response<IList<Media>>.Success(media, string.Empty, nameof(GetAllAsync));
    }

    public async Task<Response<Media>> UpdateAsync(long id, Media media)
    {
        var error = Validate(media);
        if (error is not null)
        {
            return Response<Media>.Error(error, nameof(UpdateAsync));
        }

        try
        {
            await using var context = _dataContextFactory.Create();
            // Loaded with tracking so that the values Copy writes are detected and saved.
            var entity = await context.Media.FirstOrDefaultAsync(x => x.Id == id);
            if (entity is null)
            {
                return Response<Media>.Error(NotFound(id), nameof(UpdateAsync));
            }

            // Every stored field is replaced, including Description, FileSize and FileType, so
            // optional values left out of the request overwrite the stored ones.
            Copy(media, entity);
            await context.SaveChangesAsync();
            return Response<Media>.Success(entity, string.Empty, nameof(UpdateAsync));
        }
        catch (DbUpdateException ex)
        {
            _logger.LogError(ex, "Cannot update the media {id}", id);
            return Response<Media>.Error(ex.InnerException?.Message ?? ex.Message, nameof(UpdateAsync));
        }
    }

    public async Task<Response<Media>> GetByIdAsync(long id)
    {
        await using var context = _dataContextFactory.Create();
        // Read without tracking; a missing id gives an Error rather than a null value.
        var media = await context.Media.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        return media is null
            ? Response<Media>.Error(NotFound(id), nameof(GetByIdAsync))
            : Response<Media>.Success(media, string.Empty, nameof(GetByIdAsync));
    }

    private static string NotFound(long id) => $"Media {id} not found";

    private static string? Validate(Media media)
    {
        // Checks stop at the first failure, in the order name, type, file.
        if (string.IsNullOrWhiteSpace(media.Name))
        {
            return "The media name is required";
        }

        if (string.IsNullOrWhiteSpace(media.Type))
        {
            return "The media type is required";
        }

        return string.IsNullOrWhiteSpace(media.Value) ? "The media file is required" : null;
    }

    /// <summary>Copies the stored fields (all but the id) of <paramref name="source"/> onto <paramref name="target"/>.</summary>
    private static Media Copy(Media source, Media target)
    {
        // Only the name is trimmed; the type and the file value are stored exactly as sent.
        target.Name = source.Name.Trim();
        target.Type = source.Type;
        target.Value = source.Value;
        target.Description = source.Description;
        target.FileSize = source.FileSize;
        target.FileType = source.FileType;
        return target;
    }
}
