/*
 * Declares loading every product category, both synchronously and asynchronously, each list
 * wrapped in a Response.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;

namespace Prireto.Evnolia.DataAccess.Interfaces;

public interface IProductCategoryDataServices
{
    Response<IList<ProductCategoryDto>> LoadProductCategories();
    Task<Response<IList<ProductCategoryDto>>> LoadProductCategoriesAsync();
}
