/*
 * Contract for asynchronously loading operating statistics wrapped in Response.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.Services.API.Domain;

namespace Prireto.Evnolia.Services.API.Interfaces.Statistics;

public interface IStatisticsServices
{
    Task<Response<OperatingStatistics>> GetOperatingStatisticsAsync();
}
