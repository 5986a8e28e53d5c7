/*
 * Contract for media property create, read, update and delete by long id, and for property type
 * names as key-value pairs. One update variant also takes an isRemoveMapping flag.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.Domain.Public;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IMediaPropertyServices
{
    IList<KeyValuePair<string, string>> GetMediaPropertyTypes();
    Task<Response<MediaPropertyDto>> AddAsync(MediaPropertyDto model);
    Task<Response<MediaPropertyDto>> GetByIdAsync(long id);
    Task<Response<bool>> DeleteAsync(long id);
    Task<Response<IList<MediaPropertyDto>>> GetAllAsync();
    Task<Response<MediaPropertyDto>> UpdateAsync(long id, MediaPropertyDto model);
    Task<Response<MediaPropertyDto>> UpdateWithMappingAsync(long id, MediaPropertyDto model, bool isRemoveMapping);
}
