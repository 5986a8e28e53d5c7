/*
 * Keeps media object mappings per entity id and type: replaces, deletes and lists them, and
 * applies bulk stop updates from spreadsheet rows, returning a list of results.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.Domain.Public;

namespace Prireto.Evnolia.DataAccess.Interfaces;

public interface IMediaObjectMappingDataServices
{
    Task<Response<bool>> UpdateAsync(string id, List<MediaObjectMapping> mappings);
    Task<Response<bool>> DeleteAsync(int id);
    Task<Response<IList<MediaObjectMapping>>> GetAllAsync(string entityType);
    Task<Response<IList<MediaObjectMapping>>> GetByEntityIdAsync(string entityId, string entityType);
    Task<Response<List<BulkUploadStopUpdateResult>>> ProcessAndUpdateStopsWithTransaction(List<BulkUploadStopExcelData> data);
}
