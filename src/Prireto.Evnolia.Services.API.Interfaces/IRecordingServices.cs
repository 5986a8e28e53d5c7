/*
 * Contract for vehicle CCTV recordings: fetching them, their ranges as string lists by key, and
 * counts by key. It also covers uploading with integer progress reports and counting uploads for a
 * CctvUploadRequest.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.Domain.Cctv;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IRecordingServices
{
    Task<Response<Recording>> GetRecordingsByVehicleIdAsync(string vehicleId);
    Task<Response<IDictionary<string, List<string>>>> GetRecordingsRangeAsync(RecordingModel model);
    Task<Response<IDictionary<string, int>>> GetRecordingsCountByVehicleIdAsync(string vehicleId);
    Task<Response<bool>> UploadRecordingsAsync(CctvUploadRequest request, IProgress<int> progress);
    Task<Response<int>> CountUploadedRecordingsAsync(CctvUploadRequest request);
}
