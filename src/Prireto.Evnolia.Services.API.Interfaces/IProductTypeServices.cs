/*
 * Contract for product type create, read, update and delete by int id. Each operation has a
 * blocking form and a Task-returning twin, with results wrapped in Response. Create and update
 * take a ProductTypeModel, and delete reports a bool.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.Services.API.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IProductTypeServices
{
    Response<IList<ProductType>> LoadProductTypes();
    Task<Response<IList<ProductType>>> LoadProductTypesAsync();
    Response<ProductType> GetProductTypeById(int id);
    Task<Response<ProductType>> GetProductTypeByIdAsync(int id);
    Response<ProductType> CreateProductType(ProductTypeModel model);
    Task<Response<ProductType>> CreateProductTypeAsync(ProductTypeModel model);
    Response<ProductType> UpdateProductType(int id, ProductTypeModel model);
    Task<Response<ProductType>> UpdateProductTypeAsync(int id, ProductTypeModel model);
    Response<bool> DeleteProductType(int id);
    Task<Response<bool>> DeleteProductTypeAsync(int id);
}
