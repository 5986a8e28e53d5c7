/*
 * Contract for campaign proof-of-play records: storing a batch, querying them for a dashboard as
 * flat or grouped pages under the same ProofOfPlayDashboardFilterParams, counting plays per week,
 * and exporting either view as a Stream. Every call is async and wrapped in Response.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Analytic;
using Prireto.Evnolia.Domain.Portal;
using Prireto.Evnolia.Services.API.Domain.Campaign;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface ICampaignProofOfPlayService
{
    Task<Response<CampaignProofOfPlayResponse>> CreateAsync(List<CampaignProofOfPlay> proofOfPlays);
    Task<Response<PagedResult<ProofOfPlayDashboardData>>> GetProofOfPlayDataAsync(ProofOfPlayDashboardFilterParams filters);
    Task<Response<PagedResult<ProofOfPlayGroupedResultDto>>> GetProofOfPlayGroupedDataAsync(ProofOfPlayDashboardFilterParams filters);
    Task<Response<List<ProofOfPlayWeeklyResult>>> GetWeeklyPlayCountsAsync();
    Task<Response<Stream>> ExportAsync(ProofOfPlayDashboardFilterParams filters);
    Task<Response<Stream>> ExportGroupedAsync(ProofOfPlayDashboardFilterParams filters);
}
