using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class CameraProductExtensions
{
    /// <summary>Adds the camera product (CAM or FVC) with its properties.</summary>
    public static void UpdateCamProducts(this IList<StandardProduct> thisItem, ProductDto product)
    {
        // A new product is appended on every call; an existing camera in the list is neither
        // looked up nor replaced.
        var camera = new StandardProduct();
        camera.UpdateStandardProductList(product, product.CamProperties);
        thisItem.Add(camera);
    }
}
