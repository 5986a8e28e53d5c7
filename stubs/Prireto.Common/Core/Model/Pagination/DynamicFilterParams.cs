// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): a page request with column filters.
namespace Prireto.Common.Core.Model.Pagination;

public class DynamicFilterParams : PaginationParams
{
    public IDictionary<string, string> Filters { get; set; } = new Dictionary<string, string>();
}
