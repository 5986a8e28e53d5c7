/*
 * Reads, creates, updates and deletes product types, each loaded with its properties sorted by id.
 * Every public method opens and disposes its own context, and the sync and async forms share the
 * same private helpers. Reads go through WithProperties without tracking. Writes first check the
 * alias with IsValid, then either build a new entity with NewProductType or copy the scalar values
 * onto a tracked one with Apply, and save once. Deletion first refuses a type that any product
 * still has, then removes it with a single DELETE statement. The two list loaders log errors and
 * return an empty list; the other methods return Response values.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>The product types (asset.product_types) with their properties.</summary>
public class ProductTypeDataServices : IProductTypeDataServices
{
    /// <summary>
    /// Factory for per-call contexts; the class holds no context of its own.
    /// </summary>
    private readonly IEvnoliaAssetDataContextFactory _dataContextFactory;
    private readonly ILogger<ProductTypeDataServices> _logger;

    public ProductTypeDataServices(IEvnoliaAssetDataContextFactory dataContextFactory, ILoggerFactory loggerFactory)
    {
        _dataContextFactory = dataContextFactory;
        _logger = loggerFactory.CreateLogger<ProductTypeDataServices>();
    }

    /// <summary>All product types with their properties; none when the database cannot be read (logged).</summary>
    public IList<ProductTypeDto> LoadProductTypes()
    {
        // Unlike the Response methods, failures are caught here, logged and turned into an empty
        // list, so an empty result can mean either no rows or a failed read.
        try
        {
            using var context = _dataContextFactory.Create(nameof(LoadProductTypes));
            // This OrderBy sorts the product types by id; the filtered Include inside
            // WithProperties sorts each type's own properties.
            return WithProperties(context).OrderBy(x => x.Id).ToList();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error on LoadProductTypes: [{exceptionMessage}]", exception.Message);
            return [];
        }
    }

    public async Task<IList<ProductTypeDto>> LoadProductTypesAsync()
    {
        try
        {
            await using var context = _dataContextFactory.Create(nameof(LoadProductTypesAsync));
            return await WithProperties(context).OrderBy(x => x.Id).ToListAsync();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error on LoadProductTypesAsync: [{exceptionMessage}]", exception.Message);
            return [];
        }
    }

    public Response<ProductTypeDto> GetProductTypeById(int id)
    {
        return DataServiceCall.Run(_logger, nameof(GetProductTypeById), () =>
        {
            using var context = _dataContextFactory.Create(nameof(GetProductTypeById));
            // A missing id yields a NotFound Error Response rather than a null value.
            var productType = WithProperties(context).FirstOrDefault(x => x.Id == id);
            return productType is null
                ? NotFound<ProductTypeDto>(id, nameof(GetProductTypeById))
                : Response<ProductTypeDto>.Success(productType, "", nameof(GetProductTypeById));
        });
    }

    public Task<Response<ProductTypeDto>> GetProductTypeByIdAsync(int id)
    {
        return DataServiceCall.RunAsync(_logger, nameof(GetProductTypeByIdAsync), async () =>
        {
            await using var context = _dataContextFactory.Create(nameof(GetProductTypeByIdAsync));
            var productType = await WithProperties(context).FirstOrDefaultAsync(x => x.Id == id);
            return productType is null
                ? NotFound<ProductTypeDto>(id, nameof(GetProductTypeByIdAsync))
                : Response<ProductTypeDto>.Success(productType, "", nameof(GetProductTypeByIdAsync));
        });
    }

    public Response<ProductTypeDto> CreateProductType(ProductTypeDto dto)
    {
        return DataServiceCall.Run(_logger, nameof(CreateProductType), () =>
        {
            // The alias check runs before any context is opened, so an invalid dto never reaches
            // the database.
            if (!IsValid(dto, nameof(CreateProductType), out var invalid))
            {
                return invalid;
            }

            using var context = _dataContextFactory.Create(nameof(CreateProductType));
            // NewProductType copies neither the dto's Id nor its property ids, so the insert gets
            // newly generated keys.
            var productType = NewProductType(dto);
            context.ProductTypes.Add(productType);
            context.SaveChanges();
            // The saved entity is returned, and SaveChanges has filled in its generated keys.
            return Response<ProductTypeDto>.Success(productType, "", nameof(CreateProductType));
        });
    }

    public Task<Response<ProductTypeDto>> CreateProductTypeAsync(ProductTypeDto dto)
    {
        return DataServiceCall.RunAsync(_logger, nameof(CreateProductTypeAsync), async () =>
        {
            if (!IsValid(dto, nameof(CreateProductTypeAsync), out var invalid))
            {
                return invalid;
            }

            await using var context = _dataContextFactory.Create(nameof(CreateProductTypeAsync));
            var productType = NewProductType(dto);
            context.ProductTypes.Add(productType);
            await context.SaveChangesAsync();
            return Response<ProductTypeDto>.Success(productType, "", nameof(CreateProductTypeAsync));
        });
    }

    /// <summary>Takes the values of the product type; its stored properties stay as they are.</summary>
    public Response<ProductTypeDto> UpdateProductType(ProductTypeDto dto)
    {
        return DataServiceCall.Run(_logger, nameof(UpdateProductType), () =>
        {
            if (!IsValid(dto, nameof(UpdateProductType), out var invalid))
            {
                return invalid;
            }

            using var context = _dataContextFactory.Create(nameof(UpdateProductType));
            // Loaded with tracking so SaveChanges sees the changes Apply makes; Properties are
            // included so the returned type carries them, though Apply leaves them alone.
            var productType = context.ProductTypes.Include(x => x.Properties).FirstOrDefault(x => x.Id == dto.Id);
            if (productType is null)
            {
                return NotFound<ProductTypeDto>(dto.Id, nameof(UpdateProductType));
            }

            // Only the scalar columns listed in Apply change; Id and the property rows keep their
            // stored values.
            Apply(productType, dto);
            context.SaveChanges();
            return Response<ProductTypeDto>.Success(productType, "", nameof(UpdateProductType));
        });
    }

    public Task<Response<ProductTypeDto>> UpdateProductTypeAsync(ProductTypeDto dto)
    {
        return DataServiceCall.RunAsync(_logger, nameof(UpdateProductTypeAsync), async () =>
        {
            if (!IsValid(dto, nameof(UpdateProductTypeAsync), out var invalid))
            {
                return invalid;
            }

            await using var context = _dataContextFactory.Create(nameof(UpdateProductTypeAsync));
            var productType = await context.ProductTypes.Include(x => x.Properties).FirstOrDefaultAsync(x => x.Id == dto.Id);
            if (productType is null)
            {
                return NotFound<ProductTypeDto>(dto.Id, nameof(UpdateProductTypeAsync));
            }

            Apply(productType, dto);
            await context.SaveChangesAsync();
            return Response<ProductTypeDto>.Success(productType, "", nameof(UpdateProductTypeAsync));
        });
    }

    /// <summary>
    /// Deletes the product type with its properties and system configuration entries; a product type that
    /// products of vehicles still have is kept (Error).
    /// </summary>
    public Response<bool> DeleteProductType(ProductTypeDto dto)
    {
        return DataServiceCall.Run(_logger, nameof(DeleteProductType), () =>
        {
            using var context = _dataContextFactory.Create(nameof(DeleteProductType));
            // The product check runs before the delete, so a type that is still in use comes back
            // as an InUse Error and nothing is removed.
            if (context.Products.Any(x => x.ProductTypeId == dto.Id))
            {
                return InUse(dto.Id, nameof(DeleteProductType));
            }

            // ExecuteDelete sends one DELETE statement straight to the database without loading
            // the entity; its row count of 0 is the not-found case.
            var deleted = context.ProductTypes.Where(x => x.Id == dto.Id).ExecuteDelete();
            return deleted == 0
                ? NotFound<bool>(dto.Id, nameof(DeleteProductType))
                : Response<bool>.Success(true, "", nameof(DeleteProductType));
        });
    }

    public Task<Response<bool>> DeleteProductTypeAsync(ProductTypeDto dto)
    {
        return DataServiceCall.RunAsync(_logger, nameof(DeleteProductTypeAsync), async () =>
        {
            await using var context = _dataContextFactory.Create(nameof(DeleteProductTypeAsync));
            // Asynchronous form of the same in-use check; the delete below runs only when no
            // product has this type.
            if (await context.Products.AnyAsync(x => x.ProductTypeId == dto.Id))
            {
                return InUse(dto.Id, nameof(DeleteProductTypeAsync));
            }

            var deleted = await context.ProductTypes.Where(x => x.Id == dto.Id).ExecuteDeleteAsync();
            return deleted == 0
                ? NotFound<bool>(dto.Id, nameof(DeleteProductTypeAsync))
                : Response<bool>.Success(true, "", nameof(DeleteProductTypeAsync));
        });
    }

    private static IQueryable<ProductTypeDto> WithProperties(IEvnoliaAssetDataContext context)
    {
        // AsNoTracking because every caller only reads; the filtered Include returns each type's
        // properties sorted by id.
        return context.ProductTypes.AsNoTracking().Include(x => x.Properties.OrderBy(p => p.Id));
    }

    private static bool IsValid(ProductTypeDto dto, string method, out Response<ProductTypeDto> invalid)
    {
        // The out value has to be assigned on every path, so the Error is built each time; callers
        // use it only when the method returns false.
        invalid = Response<ProductTypeDto>.Error("A product type needs an alias", method);
        // Whitespace counts as blank, so an alias of only spaces fails the check.
        return !string.IsNullOrWhiteSpace(dto.Alias);
    }

    private static ProductTypeDto NewProductType(ProductTypeDto dto)
    {
        // Each property becomes a new object carrying only name, label, group name and the two
        // mapped names, so no id or parent link from the dto reaches the new rows.
        var productType = new ProductTypeDto
        {
            Properties = dto.Properties.Select(x => new ProductTypePropertyDto
            {
                Name = x.Name,
                Label = x.Label,
                GroupName = x.GroupName,
                MappedPropertyName1 = x.MappedPropertyName1,
                MappedPropertyName2 = x.MappedPropertyName2
            }).ToList()
        };
        Apply(productType, dto);
        return productType;
    }

    /// <summary>
    /// Shared by create and update; it copies only these scalar values and never Id or Properties.
    /// </summary>
    private static void Apply(ProductTypeDto productType, ProductTypeDto dto)
    {
        productType.ProductNo = dto.ProductNo;
        productType.ProductNoManufacturer = dto.ProductNoManufacturer;
        productType.Alias = dto.Alias;
        productType.Code = dto.Code;
        productType.Description = dto.Description;
        productType.DisplayCategory = dto.DisplayCategory;
        productType.Weight = dto.Weight;
        productType.ImageUrl = dto.ImageUrl;
        productType.Remark = dto.Remark;
        productType.CategoryId = dto.CategoryId;
    }

    /// <summary>
    /// Generic so one message serves the ProductTypeDto responses and the bool responses of delete.
    /// </summary>
    private static Response<T> NotFound<T>(int id, string method)
    {
        return Response<T>.Error($"Product type [{id}] not found", method);
    }

    private static Response<bool> InUse(int id, string method)
    {
        // Returned only by the delete methods when at least one product row still points at the
        // type.
        return Response<bool>.Error($"Product type [{id}] is still the product type of products of vehicles", method);
    }
}
