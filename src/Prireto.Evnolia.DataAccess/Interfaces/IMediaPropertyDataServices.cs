/*
 * Declares the same add, read, update and delete operations for media properties, each result
 * wrapped in a Response.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.Domain.Public;

namespace Prireto.Evnolia.DataAccess.Interfaces;

public interface IMediaPropertyDataServices
{
    Task<Response<MediaProperty>> AddAsync(MediaProperty mediaProperty);
    Task<Response<MediaProperty>> GetByIdAsync(long id);
    Task<Response<bool>> DeleteAsync(long id);
    Task<Response<IList<MediaProperty>>> GetAllAsync();
    Task<Response<MediaProperty>> UpdateAsync(long id, MediaProperty mediaProperty);
    /// <summary>
    /// Takes the same id and property as UpdateAsync, plus the isRemoveMapping flag.
    /// </summary>
    Task<Response<MediaProperty>> UpdateWithMappingAsync(long id, MediaProperty mediaProperty, bool isRemoveMapping);
}
