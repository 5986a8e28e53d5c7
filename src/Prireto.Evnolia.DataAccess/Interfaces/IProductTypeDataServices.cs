/*
 * Reads, creates, updates and deletes product types, each as a blocking and an awaitable call.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;

namespace Prireto.Evnolia.DataAccess.Interfaces;

public interface IProductTypeDataServices
{
    /// <summary>
    /// Unlike the other methods, the list loads return a bare list with no Response around it.
    /// </summary>
    IList<ProductTypeDto> LoadProductTypes();
    Task<IList<ProductTypeDto>> LoadProductTypesAsync();
    Response<ProductTypeDto> GetProductTypeById(int id);
    Task<Response<ProductTypeDto>> GetProductTypeByIdAsync(int id);
    Response<ProductTypeDto> CreateProductType(ProductTypeDto dto);
    Task<Response<ProductTypeDto>> CreateProductTypeAsync(ProductTypeDto dto);
    Response<ProductTypeDto> UpdateProductType(ProductTypeDto dto);
    Task<Response<ProductTypeDto>> UpdateProductTypeAsync(ProductTypeDto dto);
    /// <summary>
    /// Delete takes the whole product type rather than its id.
    /// </summary>
    Response<bool> DeleteProductType(ProductTypeDto dto);
    Task<Response<bool>> DeleteProductTypeAsync(ProductTypeDto dto);
}
