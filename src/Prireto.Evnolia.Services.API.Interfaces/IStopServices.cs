/*
 * Contract for stops and their properties. It covers listing stops by StopType, reading properties
 * per stop or for all stops, replacing a stop's properties, and syncing wheelchair data from a
 * JSON stream for a property id. It also covers bulk uploading an IFormFile with a validation
 * result, and downloading or exporting as byte arrays.
 */
using Microsoft.AspNetCore.Http;
using Prireto.Common.Core;
using Prireto.Integration.GTFS.Domain.API;
using Prireto.Integration.GTFS.Entities.Enumerations;
using Prireto.Evnolia.Domain.Public;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IStopServices
{
    Task<Response<List<Stop>>> GetStopsAsync(StopType type);
    Task<Response<List<StopPropertyDto>>> GetPropertiesByStopIdAsync(string stopId);
    Task<Response<List<StopPropertyDto>>> GetAllPropertiesAsync();
    Task<Response<bool>> ReplacePropertiesAsync(string stopId, List<StopUpdateRequest> model);
    Task<List<Dictionary<string, string>>> SyncStopWheelchairAsync(Stream jsonStream, string propertyId);
    Task<Response<BulkUploadValidationResult>> BulkUploadPropertiesAsync(IFormFile file, string lang = "en");
    Task<byte[]> DownloadLastUploadAsync(string lang = "en");
    Task<byte[]> ExportStopPropertiesAsync(bool addLastResult = false, string lang = "en");
}
