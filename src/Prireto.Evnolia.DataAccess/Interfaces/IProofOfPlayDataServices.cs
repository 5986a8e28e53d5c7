/*
 * Declares proof-of-play access: dashboard rows and grouped rows, both paged by the same filter, a
 * batch create and per-campaign weekly play counts.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Analytic;
using Prireto.Evnolia.Domain.Portal;

namespace Prireto.Evnolia.DataAccess.Interfaces;

public interface IProofOfPlayDataServices
{
    Task<PagedResult<ProofOfPlayDashboardData>> GetProofOfPlayDataAsync(ProofOfPlayDashboardFilterParams filters);
    Task<PagedResult<ProofOfPlayGroupedResultDto>> GetProofOfPlayGroupedAsync(ProofOfPlayDashboardFilterParams filters);
    /// <summary>
    /// The result lists the ids of the plays that were stored.
    /// </summary>
    Task<Response<ProofOfPlayCreateResultDto>> CreateAsync(List<ProofOfPlayDto> proofOfPlays);
    Task<Response<IList<ProofOfPlayWeeklyCountDto>>> GetWeeklyPlayCountsAsync();
}
