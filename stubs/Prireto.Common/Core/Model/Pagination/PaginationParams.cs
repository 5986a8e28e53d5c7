// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): the page a caller asks for.
namespace Prireto.Common.Core.Model.Pagination;

public class PaginationParams
{
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}
