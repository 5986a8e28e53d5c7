using Prireto.Evnolia.DataAccess.Domain.Asset;

namespace Prireto.Evnolia.DataAccess.Interfaces;

/// <summary>The cached product types with their properties.</summary>
public interface IProductTypeProvider
{
    /// <summary>
    /// The cached product types, read-only to callers.
    /// </summary>
    Task<IReadOnlyList<ProductTypeDto>> GetProductTypesAsync();
}
