// Stand-in for the maker's library Prireto.Onboarding (not served by any registry): one page of a query.
using Microsoft.EntityFrameworkCore;
using Prireto.Common.Core;
using Prireto.Common.Core.Model.Pagination;

namespace Prireto.Onboarding.DataAccess.PostgreSQL.AppCode;

public static class PagedQueryExtensions
{
    /// <summary>The page <paramref name="pagination"/> asks for (1-based); without pagination, every row as one page.</summary>
    public static async Task<PagedResult<T>> ToPagedResultAsync<T>(this IQueryable<T> query, PaginationParams? pagination)
    {
        var totalCount = await query.CountAsync();
        var page = pagination is null
            ? query
            : query.Skip((pagination.PageNumber - 1) * pagination.PageSize).Take(pagination.PageSize);
        return new PagedResult<T>
        {
            Items = await page.ToListAsync(),
            TotalCount = totalCount,
            PageNumber = pagination?.PageNumber ?? 1,
            PageSize = pagination?.PageSize ?? totalCount
        };
    }
}
