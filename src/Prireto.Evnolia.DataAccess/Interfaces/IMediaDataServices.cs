/*
 * Declares adding, reading, updating and deleting stored media records by long id, each result
 * wrapped in a Response.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.Domain.Public;

namespace Prireto.Evnolia.DataAccess.Interfaces;

public interface IMediaDataServices
{
    Task<Response<Media>> AddAsync(Media media);
    Task<Response<bool>> DeleteAsync(long id);
    Task<Response<IList<Media>>> GetAllAsync();
    Task<Response<Media>> UpdateAsync(long id, Media media);
    Task<Response<Media>> GetByIdAsync(long id);
}
