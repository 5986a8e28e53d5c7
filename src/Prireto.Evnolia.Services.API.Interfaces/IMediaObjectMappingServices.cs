/*
 * Contract for mappings between media objects and entities such as stops. It covers updating an
 * id's mappings, deleting, listing by entity type (default "Stop") or entity id, loading media
 * data properties, and applying bulk stop uploads in a transaction with per-stop results.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.Domain.Public;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IMediaObjectMappingServices
{
    Task<Response<bool>> UpdateAsync(string id, List<MediaObjectMappingDto> model);
    Task<Response<bool>> DeleteAsync(int id);
    Task<Response<IList<MediaObjectMappingDto>>> GetAllAsync(string entityType = "Stop");
    Task<Response<IList<MediaObjectMappingDto>>> GetByEntityId(string entityId, string entityType);
    Task<Response<List<MediaDataProperty>>> LoadMediaDataAsync(string entityType);
    Task<Response<List<BulkUploadStopUpdateResult>>> ProcessAndUpdateStopsWithTransaction(List<BulkUploadStopExcelData> data);
}
