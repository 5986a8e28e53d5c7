/*
 * Contract for media create, read, update and delete keyed by long id, each wrapped in Response,
 * plus media type names as key-value pairs.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.Domain.Public;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IMediaServices
{
    IList<KeyValuePair<string, string>> GetMediaTypes();
    Task<Response<MediaDto>> AddAsync(MediaDto model);
    Task<Response<bool>> DeleteAsync(long id);
    Task<Response<IList<MediaDto>>> GetAllAsync();
    Task<Response<MediaDto>> UpdateAsync(long id, MediaDto model);
    Task<Response<MediaDto>> GetByIdAsync(long id);
}
