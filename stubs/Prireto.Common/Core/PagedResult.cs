// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): one page of a paged query.
namespace Prireto.Common.Core;

public class PagedResult<T>
{
    public IList<T> Items { get; set; } = [];
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }

    // The totals of a proof-of-play query over every row that matches it, not over this page only
    public long TotalPlayed { get; set; }
    public int TotalVehicles { get; set; }
    public double TotalHours { get; set; }
}
