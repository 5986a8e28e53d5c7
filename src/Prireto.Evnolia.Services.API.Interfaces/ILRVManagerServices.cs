/*
 * Contract for LRV consist data and for two lookups between trains and LRVs, one mapping strings
 * to string lists and one mapping strings to single strings. All calls are async, cancellable and
 * wrapped in Response.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.Services.API.Domain;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface ILRVManagerServices
{
    Task<Response<List<LRVConsistDataResponse>>> GetVehiclesAsync(CancellationToken cancellationToken = default);
    Task<Response<Dictionary<string, IList<string>>>> GetLrvListMappedToTrainAsync(CancellationToken cancellationToken = default);
    Task<Response<Dictionary<string, string>>> GetTrainMappedToLrvAsync(CancellationToken cancellationToken = default);
}
