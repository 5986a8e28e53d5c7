using Prireto.Common.Core.Model.Pagination;

namespace Prireto.Evnolia.Domain.Portal;

/// <summary>The proofs of play a dashboard asks for, and the page of them.</summary>
public class ProofOfPlayDashboardFilterParams : PaginationParams
{
    public string? Campaign { get; set; }
    public string? VehicleId { get; set; }
    public string? CampaignType { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}
