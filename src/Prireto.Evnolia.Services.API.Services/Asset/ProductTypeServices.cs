/*
 * Maps product-type data between the API layer and the data services: it turns stored DTOs into
 * ProductType objects and wraps every result in a Response. Each operation comes in a synchronous
 * and an asynchronous form with the same steps. Create and update first load every product
 * category, build a ProductType from the incoming model, save any uploaded image to a configured
 * directory on disk and only then pass a DTO to the data service. Update and delete also remove
 * image files from disk, and GetImagesDirectory reads the configured folder on every call.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Domain.Asset;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.AspNetCore.Http;
using Prireto.Evnolia.Services.API.Services.Extensions;
using Prireto.Common.Core.Utils;
using Prireto.Common.Core.Configuration;
using Prireto.Common.Core.Extensions;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.Asset;

public class ProductTypeServices : IProductTypeServices
{
    private IProductTypeDataServices _productTypeDataServices;
    private IProductCategoryDataServices _productCategoryDataServices;
    private readonly ILogger<ProductTypeServices> _logger;
    public ProductTypeServices(IProductTypeDataServices dataServices, IProductCategoryDataServices productCategoryDataServices, ILoggerFactory loggerFactory)
    {
        _productTypeDataServices = dataServices;
        _productCategoryDataServices = productCategoryDataServices;
        _logger = loggerFactory.CreateLogger<ProductTypeServices>();
    }

    /// <summary>
    /// Copies each DTO from the data service into a new ProductType; the result is Success even
    /// when the source is empty, in which case the list is empty.
    /// </summary>
    public Response<IList<ProductType>> LoadProductTypes()
    {
        var productTypes = new List<ProductType>();
        var allDtos = _productTypeDataServices.LoadProductTypes();
        foreach (var productTypeDto in allDtos)
        {
            var productType = new ProductType();
            productType.UpdateFrom(productTypeDto);
            productTypes.Add(productType);
        }

        return Response<IList<ProductType>>.Success(productTypes);
    }
    
    /// <summary>
    /// Asynchronous form of LoadProductTypes with the same mapping.
    /// </summary>
    public async Task<Response<IList<ProductType>>> LoadProductTypesAsync()
    {
        var productTypes = new List<ProductType>();
        var allDtos = await _productTypeDataServices.LoadProductTypesAsync();
        foreach (var productTypeDto in allDtos)
        {
            var productType = new ProductType();
            productType.UpdateFrom(productTypeDto);
            productTypes.Add(productType);
        }

        return Response<IList<ProductType>>.Success(productTypes);
    }

    /// <summary>
    /// A failed lookup is passed on as an Error carrying the data service's message; otherwise the
    /// found DTO is mapped.
    /// </summary>
    public Response<ProductType> GetProductTypeById(int id)
    {
        var response = _productTypeDataServices.GetProductTypeById(id);
        if (!response.IsSuccess)
        {
            return Response<ProductType>.Error(response.Message);
        }
        var productType = new ProductType();
        productType.UpdateFrom(response.Value);

        return Response<ProductType>.Success(productType);
    }
    
    public async Task<Response<ProductType>> GetProductTypeByIdAsync(int id)
    {
        var response = await _productTypeDataServices.GetProductTypeByIdAsync(id);
        if (!response.IsSuccess)
        {
            return Response<ProductType>.Error(response.Message);
        }

        var productType = new ProductType();
        productType.UpdateFrom(response.Value);

        return Response<ProductType>.Success(productType);
    }

    /// <summary>
    /// Categories are loaded first, so a category failure stops the call before any image file is
    /// written.
    /// </summary>
    public Response<ProductType> CreateProductType(ProductTypeModel model)
    {
        var productCategoryResponse = _productCategoryDataServices.LoadProductCategories();
        if (!productCategoryResponse.IsSuccess)
        {
            return Response<ProductType>.Error(productCategoryResponse.Message);
        }

        var productType = new ProductType();
        productType.UpdateFrom(model);
        // Null when no file was uploaded; otherwise the file is saved and its URL is stored.
        productType.ImageUrl = GetImageUrl(model.Image);
        // ToDto is given the full loaded category list along with the product type.
        var dto = productType.ToDto(productCategoryResponse.Value);
        var response = _productTypeDataServices.CreateProductType(dto);
        if (!response.IsSuccess)
        {
            return Response<ProductType>.Error(response.Message);
        }
        var createdProductType = new ProductType();
        createdProductType.UpdateFrom(response.Value);

        return Response<ProductType>.Success(createdProductType);
    }
    
    /// <summary>
    /// Asynchronous form of CreateProductType, with the image copied asynchronously.
    /// </summary>
    public async Task<Response<ProductType>> CreateProductTypeAsync(ProductTypeModel model)
    {
        var productCategoryResponse = await _productCategoryDataServices.LoadProductCategoriesAsync();
        if (!productCategoryResponse.IsSuccess)
        {
            return Response<ProductType>.Error(productCategoryResponse.Message);
        }

        var productType = new ProductType();
        productType.UpdateFrom(model);
        productType.ImageUrl = await GetImageUrlAsync(model.Image);
        
        var dto = productType.ToDto(productCategoryResponse.Value);
        var response = await _productTypeDataServices.CreateProductTypeAsync(dto);
        if (!response.IsSuccess)
        {
            return Response<ProductType>.Error(response.Message);
        }
        var createdProductType = new ProductType();
        createdProductType.UpdateFrom(response.Value);

        return Response<ProductType>.Success(createdProductType);
    }

    /// <summary>
    /// Fetches the stored DTO by id and merges the new values into it with UpdateFromSource, so the
    /// existing record object is what gets saved.
    /// </summary>
    public Response<ProductType> UpdateProductType(int id, ProductTypeModel model)
    {
        var productCategoryResponse = _productCategoryDataServices.LoadProductCategories();
        if (!productCategoryResponse.IsSuccess)
        {
            return Response<ProductType>.Error(productCategoryResponse.Message);
        }

        var response = _productTypeDataServices.GetProductTypeById(id);
        if (!response.IsSuccess)
        {
            return Response<ProductType>.Error(response.Message);
        }
        var dto = response.Value;
        
        // Read before UpdateFromSource runs, so the stored URL is still available for the
        // comparison after the save.
        var oldImageUrl = dto.ImageUrl;

        var productType = new ProductType();
        productType.UpdateFrom(model, id);
        productType.ImageUrl = GetImageUrl(model.Image);
        dto.UpdateFromSource(productType.ToDto(productCategoryResponse.Value));
        var updateResponse = _productTypeDataServices.UpdateProductType(dto);
        if (!updateResponse.IsSuccess)
        {
            return Response<ProductType>.Error(updateResponse.Message);
        }
        // The old file is removed only after the update succeeds and only when the URL changed.
        // Uploading the same file name again gives an equal URL, for example "/images/a.png" both
        // times, so the file just overwritten is kept. With no upload the new ImageUrl is null,
        // which differs from any stored URL, so the stored file is removed.
        if (oldImageUrl != productType.ImageUrl)
        {
            DeleteImage(oldImageUrl);
        }

        var updatedProductType = new ProductType();
        updatedProductType.UpdateFrom(updateResponse.Value);

        return Response<ProductType>.Success(updatedProductType);
    }
    
    /// <summary>
    /// Asynchronous form of UpdateProductType, following the same order of steps.
    /// </summary>
    public async Task<Response<ProductType>> UpdateProductTypeAsync(int id, ProductTypeModel model)
    {
        var productCategoryResponse = await _productCategoryDataServices.LoadProductCategoriesAsync();
        if (!productCategoryResponse.IsSuccess)
        {
            return Response<ProductType>.Error(productCategoryResponse.Message);
        }

        var response = await _productTypeDataServices.GetProductTypeByIdAsync(id);
        if (!response.IsSuccess)
        {
            return Response<ProductType>.Error(response.Message);
        }
        var existingDto = response.Value;
        
        var oldImageUrl = existingDto.ImageUrl;

        var productType = new ProductType();
        productType.UpdateFrom(model, id);
        productType.ImageUrl = await GetImageUrlAsync(model.Image);
        
        existingDto.UpdateFromSource(productType.ToDto(productCategoryResponse.Value));
        var updateResponse = await _productTypeDataServices.UpdateProductTypeAsync(existingDto);
        if (!updateResponse.IsSuccess)
        {
            return Response<ProductType>.Error(updateResponse.Message);
        }
        if (oldImageUrl != productType.ImageUrl)
        {
            DeleteImage(oldImageUrl);
        }

        var updatedProductType = new ProductType();
        updatedProductType.UpdateFrom(updateResponse.Value);

        return Response<ProductType>.Success(updatedProductType);
    }

    /// <summary>
    /// An id that cannot be found yields Success(false) rather than an Error; otherwise the image
    /// file is removed before the record delete is requested.
    /// </summary>
    public Response<bool> DeleteProductType(int id)
    {
        var response = _productTypeDataServices.GetProductTypeById(id);
        if (!response.IsSuccess)
        {
            return Response<bool>.Success(false);
        }

        var existingDto = response.Value;
        DeleteImage(existingDto.ImageUrl);
        
        return _productTypeDataServices.DeleteProductType(existingDto);
    }
    
    /// <summary>
    /// Asynchronous form of DeleteProductType; the image removal itself stays synchronous.
    /// </summary>
    public async Task<Response<bool>> DeleteProductTypeAsync(int id)
    {
        var response = await _productTypeDataServices.GetProductTypeByIdAsync(id);
        if (!response.IsSuccess)
        {
            return Response<bool>.Success(false);
        }

        var existingDto = response.Value;
        DeleteImage(existingDto.ImageUrl);
        
        return await _productTypeDataServices.DeleteProductTypeAsync(existingDto);
    }
    
    /// <summary>
    /// Path.GetFileName drops any directory part of the client's file name, so "x/y/a.png" is saved
    /// as "a.png". FileMode.Create overwrites an existing file with the same name.
    /// </summary>
    private static string? GetImageUrl(IFormFile? fileImage)
    {
        if (fileImage == null)
        {
            return null;
        }
        
        var imagesDirectory = GetImagesDirectory(out var imagesPath);
        var fileName = Path.GetFileName(fileImage.FileName);
        
        var directoryImagesPath = Path.Combine(imagesDirectory, fileName);

        using var stream = new FileStream(directoryImagesPath, FileMode.Create);
        fileImage.CopyTo(stream);

        // Only the folder segment is lowercased and the file name keeps its case: ImagesPath
        // "Images" with "A.png" gives "/images/A.png".
        return @"/" + imagesPath.ToLower() + @"/" + fileName;
    }
    
    /// <summary>
    /// Same steps as GetImageUrl, but the copy and the stream disposal are awaited.
    /// </summary>
    private static async Task<string?> GetImageUrlAsync(IFormFile? fileImage)
    {
        if (fileImage == null)
        {
            return null;
        }

        var imagesDirectory = GetImagesDirectory(out var imagesPath);
        var fileName = Path.GetFileName(fileImage.FileName);
        
        var directoryImagesPath = Path.Combine(imagesDirectory, fileName);

        await using var stream = new FileStream(directoryImagesPath, FileMode.Create);
        await fileImage.CopyToAsync(stream);

        return @"/" + imagesPath.ToLower() + @"/" + fileName;
    }

    /// <summary>
    /// Does nothing for a null or empty URL; a file that is not on disk is skipped without error.
    /// </summary>
    private static void DeleteImage(string? fileName)
    {
        if (string.IsNullOrEmpty(fileName))
        {
            return;
        }

        var imagesDirectory = GetImagesDirectory(out var imagesPath);        
        // Turns the URL back into a disk path by removing "/" + imagesPath + "/" ignoring case,
        // which matches the lowercased prefix from GetImageUrl: "/images/A.png" becomes "A.png"
        // and is joined to the images directory.
        var directoryImagesPath = Path.Combine(imagesDirectory, fileName.Replace(@"/" + imagesPath + @"/", "", StringComparison.InvariantCultureIgnoreCase));

        if (File.Exists(directoryImagesPath))
        {
            File.Delete(directoryImagesPath);
        }
    }

    /// <summary>
    /// Reads the working directory and images path from configuration on each call and creates the
    /// combined folder if it is missing. The relative images path is returned through the out
    /// parameter for building and stripping URL prefixes.
    /// </summary>
    private static string GetImagesDirectory(out string imagesPath)
    {
        var configuration = ConfigurationHelper.Get();
        var workingDirectory = configuration.GetString("Application:WorkingDirectory");
        imagesPath = configuration.GetString("Application:ImagesPath");
        
        var imagesDirectory = Path.Combine(workingDirectory, imagesPath);
        FileHelper.EnsureDirectoryExists(imagesDirectory);

        return imagesDirectory;
    }
}
