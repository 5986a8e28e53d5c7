/*
 * Integration tests of the asset services, run against a shared host. Each test resolves its
 * services with host.Get and either seeds rows through a fresh Evnolia asset data context or calls
 * the services directly. It then removes what it added in a finally block, so a failed assert
 * leaves no rows behind. Every name, code and file name carries the eight-character suffix
 * _unique, so tests find and delete only their own rows and images. Where a service keeps a cache
 * that a database change listener refreshes, the test polls with WaitForAsync instead of asserting
 * at once.
 */
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Domain.Asset;
using Prireto.Evnolia.Domain.Enumerations;
using Prireto.Evnolia.Services.API.Domain.Asset;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.Asset;
using Prireto.Integration.Odoo.DataAccess.Interfaces;
using Prireto.Integration.Odoo.DataAccess.PostgreSQL.Interfaces;
using OdooVehicle = Prireto.Integration.Odoo.API.Domain.Vehicle.Vehicle;

namespace Prireto.Evnolia.Tests;

/// <summary>
/// xUnit shares one HostFixture across the classes of this collection and runs those classes one
/// after another, not in parallel.
/// </summary>
[Collection(HostCollection.Name)]
public class AssetServicesTests(HostFixture host)
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets its own suffix:
    /// the first eight hex digits of a new Guid.
    /// </summary>
    private readonly string _unique = Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Each call gives a new context; the caller disposes it with await using.
    /// </summary>
    private IEvnoliaAssetDataContext NewContext() => host.Get<IEvnoliaAssetDataContextFactory>().Create();

    [Fact]
    public async Task Asset_enum_dropdowns_list_the_entries_of_a_category()
    {
        // The category is unique to this test, so the dropdown for it holds exactly the two
        // entries added here, and the finally block deletes only them.
        var category = $"test-{_unique}";
        await using var context = NewContext();
        context.AssetEnums.AddRange(
            new AssetEnumDto { Category = category, Value = "bus", Label = "Bus" },
            new AssetEnumDto { Category = category, Value = "lrv", Label = "Light rail" });
        await context.SaveChangesAsync();
        try
        {
            var services = host.Get<IAssetEnumServices>();
            // The category is asked for in upper case, so the test expects the lookup to ignore
            // case; it also expects the entries in the order bus, then lrv.
            var byCategory = await services.LoadAssetEnumsDropdownByCategoryAsync(category.ToUpperInvariant());
            // The dropdown of all categories is read synchronously and must also hold the new
            // entry.
            var all = services.LoadAssetEnumsDropdown();

            Assert.True(byCategory.IsSuccess);
            Assert.Equal(["bus:Bus", "lrv:Light rail"], byCategory.Value.Select(x => $"{x.Value}:{x.Label}"));
            Assert.Contains(all.Value, x => x.Label == "Light rail");
        }
        finally
        {
            await context.AssetEnums.Where(x => x.Category == category).ExecuteDeleteAsync();
        }
    }

    [Fact]
    public async Task Asset_enum_dropdown_needs_a_category()
    {
        // A category of only whitespace must give a failed response rather than an empty list.
        var response = await host.Get<IAssetEnumServices>().LoadAssetEnumsDropdownByCategoryAsync(" ");

        Assert.False(response.IsSuccess);
    }

    [Fact]
    public async Task Product_type_is_created_updated_and_deleted_with_its_image()
    {
        await using var context = NewContext();
        var configuration = host.Get<IConfiguration>();
        // Uploaded images land in Application:ImagesPath under Application:WorkingDirectory, and
        // the asserts below look for the files there.
        var imagesDirectory = Path.Combine(configuration["Application:WorkingDirectory"]!, configuration["Application:ImagesPath"]!);
        var services = host.Get<IProductTypeServices>();
        // Stays null until creation succeeds; after that, the finally block deletes the row even
        // when an assert failed before the service's delete.
        int? id = null;
        try
        {
            var model = Model($"DEM-{_unique}", $"first-{_unique}.png");
            model.DisplayCategory = ProductDisplayCategory.Dpm;
            var created = await services.CreateProductTypeAsync(model);
            Assert.True(created.IsSuccess, created.Message);
            id = created.Value.Id;
            Assert.True(File.Exists(Path.Combine(imagesDirectory, $"first-{_unique}.png")));
            // The Dpm display category comes back as the text DPM, and the image is served under
            // /images/ with its file name.
            Assert.Equal(("DPM", $"/images/first-{_unique}.png"), (created.Value.DisplayCategory, created.Value.ImageUrl));
            var stored = await context.ProductTypes.SingleAsync(x => x.Id == id);
            // The test expects a Dpm product type to be stored in the category named Monitors.
            Assert.Equal("Monitors", (await context.ProductCategories.SingleAsync(x => x.Id == stored.CategoryId)).Name);

            // The update sends a second image, so the first file must be gone and the second one
            // present.
            var updated = await services.UpdateProductTypeAsync(id.Value, Model($"DEM2-{_unique}", $"second-{_unique}.png"));
            Assert.Equal($"DEM2-{_unique}", updated.Value.Alias);
            Assert.False(File.Exists(Path.Combine(imagesDirectory, $"first-{_unique}.png")));
            Assert.True(File.Exists(Path.Combine(imagesDirectory, $"second-{_unique}.png")));

            // Deleting must also remove the current image file and drop the row from the list.
            Assert.True((await services.DeleteProductTypeAsync(id.Value)).Value);
            Assert.False(File.Exists(Path.Combine(imagesDirectory, $"second-{_unique}.png")));
            Assert.DoesNotContain((await services.LoadProductTypesAsync()).Value, x => x.Id == id);
        }
        finally
        {
            await context.ProductTypes.Where(x => x.Id == id).ExecuteDeleteAsync();
        }
    }

    [Fact]
    public async Task Product_type_of_an_unknown_id_is_an_error()
    {
        var services = host.Get<IProductTypeServices>();
        // The unknown id -1 must fail for the read and for both the synchronous and the
        // asynchronous update.
        var response = await services.GetProductTypeByIdAsync(-1);

        Assert.False(response.IsSuccess);
        Assert.False(services.UpdateProductType(-1, Model($"DEM-{_unique}", $"none-{_unique}.png")).IsSuccess);
        Assert.False((await services.UpdateProductTypeAsync(-1, Model($"DEM-{_unique}", $"none-{_unique}.png"))).IsSuccess);
    }

    [Fact]
    public async Task Product_type_image_sent_with_the_clients_folder_is_stored_in_the_images_folder()
    {
        var configuration = host.Get<IConfiguration>();
        var imagesDirectory = Path.Combine(configuration["Application:WorkingDirectory"]!, configuration["Application:ImagesPath"]!);
        var services = host.Get<IProductTypeServices>();

        // A browser uploading a folder names each file with its path in that folder
        var created = services.CreateProductType(Model($"DEM-{_unique}", $"photos/first-{_unique}.png"));
        // Asserted before the try, because the finally block reads created.Value.Id.
        Assert.True(created.IsSuccess, created.Message);
        try
        {
            // The folder part photos/ is dropped, and the file lies directly in the images folder.
            Assert.True(File.Exists(Path.Combine(imagesDirectory, $"first-{_unique}.png")));

            var updated = await services.UpdateProductTypeAsync(created.Value.Id, Model($"DEM-{_unique}", $"photos/second-{_unique}.png"));
            Assert.Equal($"/images/second-{_unique}.png", updated.Value.ImageUrl);
            Assert.True(File.Exists(Path.Combine(imagesDirectory, $"second-{_unique}.png")));
        }
        finally
        {
            // Deletes through the service, so the image file is removed along with the row.
            await services.DeleteProductTypeAsync(created.Value.Id);
        }
    }

    [Fact]
    public async Task Asset_types_are_created_listed_by_class_updated_and_deleted()
    {
        var services = host.Get<IAssetTypeServices>();
        // default(AssetClass) is the enum's zero member; the test expects its ToString text as the
        // stored class.
        var assetClass = default(AssetClass);

        var created = await services.CreateAssetTypeAsync(
            new AssetTypeModel { ConfigId = 7, Type = $"BUS-{_unique}", ShortName = "B", Concession = "North" }, assetClass);
        Assert.True(created.IsSuccess, created.Message);
        var id = created.Value.Id;
        try
        {
            Assert.Contains((await services.LoadAssetTypesByClassAsync(assetClass)).Value, x => x.Id == id);

            // The update model names no class; the class must stay the one given at creation while
            // the type and the config id change to LRV and 8.
            var updated = await services.UpdateAssetTypeAsync(id, new AssetTypeModel { ConfigId = 8, Type = $"LRV-{_unique}" });
            Assert.Equal(($"LRV-{_unique}", 8, assetClass.ToString()), (updated.Value.Type, updated.Value.ConfigId, updated.Value.Class));
            // GetAssetTypeByVehicleIdAsync is called here with the asset type's own id.
            Assert.Equal($"LRV-{_unique}", (await services.GetAssetTypeByVehicleIdAsync(id)).Value.Type);
        }
        finally
        {
            // Deleting in finally also checks that the delete reports true.
            Assert.True((await services.DeleteAssetTypeAsync(id)).Value);
        }
    }

    [Fact]
    public async Task Asset_type_of_an_unknown_id_is_an_error()
    {
        var response = await host.Get<IAssetTypeServices>().GetAssetTypeByVehicleIdAsync(-1);

        Assert.False(response.IsSuccess);
    }

    [Fact]
    public async Task System_configurations_count_the_products_of_each_configuration()
    {
        // The config id is drawn at random from 800000 to 899999, so another run is unlikely to
        // share it and the counts below see only the rows added here.
        var configId = Random.Shared.Next(800_000, 900_000);
        var vehicleId = $"sc-{_unique}";
        await using var context = NewContext();
        var category = new ProductCategoryDto { Name = $"test-{_unique}" };
        context.ProductCategories.Add(category);
        await context.SaveChangesAsync();
        var dem = new ProductTypeDto { ProductNo = 1, Alias = "DEM", Code = $"dem-{_unique}", CategoryId = category.Id };
        var cam = new ProductTypeDto { ProductNo = 2, Alias = "CAM", Code = $"cam-{_unique}", CategoryId = category.Id };
        // FleetIds holds the id used further down for the lookup of an unregistered vehicle.
        var assetType = new AssetTypeDto { Class = "Bus", Type = $"BUS-{_unique}", ConfigId = configId, FleetIds = $"u{_unique}" };
        context.AssetTypes.Add(assetType);
        context.SystemConfigurations.AddRange(
            new SystemConfigurationDto { ConfigId = configId, ProductType = dem, Quantity = 2 },
            new SystemConfigurationDto { ConfigId = configId, ProductType = cam, Quantity = 4 });
        await context.SaveChangesAsync();
        // The vehicle is added only after the save, once EF Core has set the generated Id of the
        // asset type that the vehicle points to.
        context.Vehicles.Add(new VehicleDto { Id = vehicleId, Name = vehicleId, AssetTypeId = assetType.Id });
        await context.SaveChangesAsync();
        try
        {
            var services = host.Get<ISystemConfigurationServices>();

            var all = await services.LoadSystemConfigurationsAsync();
            var ofVehicle = await services.GetSystemConfigurationByVehicleIdAsync(vehicleId);
            var unregistered = await services.GetSystemConfigurationByUnregisteredVehicleIdAsync($"u{_unique}");
            var table = await services.LoadSystemConfigurationsTableAsync();
            var dropdown = await services.LoadConfigIdDropdownItemsAsync();

            // DEM has quantity 2 and CAM has quantity 4, so every view of this config must count 2
            // displays and 4 cameras.
            var expected = (configId, 2, 4);
            Assert.Equal(expected, all.Value.Select(x => (x.Id, x.NumOfDems, x.NumOfCameras)).Single(x => x.Id == configId));
            Assert.Equal(expected, (ofVehicle.Value.Id, ofVehicle.Value.NumOfDems, ofVehicle.Value.NumOfCameras));
            Assert.Equal(expected, (unregistered.Value.Id, unregistered.Value.NumOfDems, unregistered.Value.NumOfCameras));
            // The table's Products map a product type id to its quantity, so cam.Id gives 4.
            Assert.Equal(4, table.Value.Data.Single(x => x.Id == configId).Products[cam.Id]);
            Assert.Contains(dropdown.Value, x => x.Value == configId.ToString());
        }
        finally
        {
            // Rows are removed before the rows they point to: first the vehicle, then the asset
            // type, the product types and the category.
            await context.Vehicles.Where(x => x.Id == vehicleId).ExecuteDeleteAsync();
            await context.AssetTypes.Where(x => x.Id == assetType.Id).ExecuteDeleteAsync();
            await context.ProductTypes.Where(x => x.CategoryId == category.Id).ExecuteDeleteAsync();
            await context.ProductCategories.Where(x => x.Id == category.Id).ExecuteDeleteAsync();
        }
    }

    [Fact]
    public async Task System_configuration_of_an_unknown_vehicle_is_an_error()
    {
        var response = await host.Get<ISystemConfigurationServices>().GetSystemConfigurationByVehicleIdAsync($"none-{_unique}");

        Assert.False(response.IsSuccess);
    }

    [Fact]
    public async Task Display_configurations_are_saved_listed_by_vehicle_and_deleted()
    {
        var services = host.Get<IDisplayConfigurationServices>();
        // The test expects the monitor keys mon-1 and mon-2 from display names that end in -1 and
        // -2.
        var vehicleId = $"dc-{_unique}";

        var saved = await services.SaveMultipleAsync(
        [
            new DisplayConfiguration { VehicleId = vehicleId, DisplayName = $"VIA-{vehicleId}-1" },
            new DisplayConfiguration { VehicleId = vehicleId, DisplayName = $"VIA-{vehicleId}-2" }
        ]);
        // SaveMultipleAsync returns the saved rows, two here.
        Assert.Equal(2, saved.Count);

        // The change listener clears the cached configurations on each change of the table.
        var monitors = await WaitForAsync(() => Task.FromResult(services.GetMonitorsByVehicleId(vehicleId)), x => x.Count == 2);
        Assert.Equal(["mon-1", "mon-2"], monitors.Keys);
        Assert.Equal(2, services.GetAllGrouped().Single(x => x.VehicleId == vehicleId).Data.Count);

        // Deleting by vehicle reports the two removed rows; the cache then has to empty again.
        Assert.Equal(2, (await services.DeleteByVehicleIdAsync(vehicleId)).Count);
        await WaitForAsync(() => Task.FromResult(services.GetMonitorsByVehicleId(vehicleId)), x => x.Count == 0);
    }

    [Fact]
    public async Task Display_configurations_are_generated_in_the_operators_form_for_each_vehicle()
    {
        // The vehicle id doubles as the asset type's fleet id.
        var vehicleId = $"G{_unique}";
        await using var context = NewContext();
        var assetType = new AssetTypeDto { Class = "Bus", Type = $"BUS-{_unique}", ConfigId = 1, FleetIds = vehicleId };
        context.AssetTypes.Add(assetType);
        await context.SaveChangesAsync();
        context.Vehicles.Add(new VehicleDto { Id = vehicleId, Name = vehicleId, AssetTypeId = assetType.Id });
        await context.SaveChangesAsync();
        var services = host.Get<IDisplayConfigurationServices>();
        try
        {
            // Seeded with the BUS prefix; generation is expected to rewrite it to VIA and keep the
            // monitor number 2.
            await services.SaveMultipleAsync([new DisplayConfiguration { VehicleId = vehicleId, DisplayName = $"BUS-{vehicleId}-2" }]);
            await WaitForAsync(() => Task.FromResult(services.GetMonitorsByVehicleId(vehicleId)), x => x.Count == 1);

            await services.GenerateDisplayConfigurationAsync();

            // Waits until the reloaded cache holds a single entry for the vehicle and that entry
            // carries the VIA prefix.
            var generated = await WaitForAsync(() => Task.FromResult(services.GetAllGrouped().SingleOrDefault(x => x.VehicleId == vehicleId)),
                x => x?.Data.Count == 1 && x.Data[0].DisplayName.StartsWith("VIA-"));
            Assert.Equal($"VIA-{vehicleId}-2", generated!.Data[0].DisplayName);

            // Only the vehicles Odoo knows for the operator count as onboarded
            Assert.DoesNotContain(await services.GetAllOnboardedVehicleAsync(), x => x.VehicleId == vehicleId);
            // An Odoo vehicle with operator key VIA and this vehicle number is what should make
            // the vehicle count as onboarded.
            await host.Get<IOdooCqrsDataAccessServices>().AddOrUpdateVehicleAsync(
                new OdooVehicle { Id = $"odoo-{vehicleId}", VehicleNo = vehicleId, Name = vehicleId, OperatorKey = "VIA" });
            Assert.Contains(await services.GetAllOnboardedVehicleAsync(), x => x.VehicleId == vehicleId);
        }
        finally
        {
            // The Odoo row is deleted in its own context, which is disposed before the other
            // deletes run.
            await using (var odoo = host.Get<IOdooCqrsDataContextFactory>().Create())
            {
                await odoo.Vehicles.Where(x => x.Id == $"odoo-{vehicleId}").ExecuteDeleteAsync();
            }
            await services.DeleteByVehicleIdAsync(vehicleId);
            await context.Vehicles.Where(x => x.Id == vehicleId).ExecuteDeleteAsync();
            await context.AssetTypes.Where(x => x.Id == assetType.Id).ExecuteDeleteAsync();
        }
    }

    [Fact]
    public async Task Display_configuration_needs_a_display_name()
    {
        var services = host.Get<IDisplayConfigurationServices>();

        // xUnit's ThrowsAsync<Exception> passes only for exactly Exception, not for a derived
        // type, so an empty display name must raise a plain Exception.
        await Assert.ThrowsAsync<Exception>(() => services.SaveMultipleAsync(
            [new DisplayConfiguration { VehicleId = $"dc-{_unique}", DisplayName = "" }]));
    }

    [Fact]
    public async Task Asset_type_provider_reloads_when_an_asset_type_row_changes()
    {
        // The provider is queried by this fleet id.
        var fleetId = $"p{_unique}";
        await using var context = NewContext();
        var assetType = new AssetTypeDto { Class = "Bus", Type = $"OLD-{_unique}", ConfigId = 1, FleetIds = fleetId };
        context.AssetTypes.Add(assetType);
        await context.SaveChangesAsync();
        try
        {
            var provider = host.Get<IAssetTypeProvider>();
            // Loads the asset types now, so the first name comes from this refresh and not from a
            // notification.
            await provider.RefreshAsync();
            Assert.Equal($"OLD-{_unique}", provider.GetAssetTypeName(fleetId));
            // Waits until some database session runs LISTEN asset_types_updated. PostgreSQL
            // delivers a notification only to sessions that are already listening, so an earlier
            // update could go unseen. The column is named Value because SqlQueryRaw of a scalar
            // type reads that column.
            await WaitForAsync(() => context.Database
                .SqlQueryRaw<int>("SELECT count(*)::int AS \"Value\" FROM pg_stat_activity WHERE query LIKE 'LISTEN asset_types_updated%'")
                .SingleAsync(), x => x > 0);

            // The update goes straight to the database and bypasses the services, so only the
            // change notification can tell the provider about it.
            await context.AssetTypes.Where(x => x.Id == assetType.Id)
                .ExecuteUpdateAsync(x => x.SetProperty(a => a.Type, $"NEW-{_unique}"));

            await WaitForAsync(() => Task.FromResult(provider.GetAssetTypeName(fleetId)), x => x == $"NEW-{_unique}");
            // After the reload, the fleet id must still map to the same asset type id.
            Assert.Equal(assetType.Id, provider.GetAssetTypeId(fleetId));
        }
        finally
        {
            await context.AssetTypes.Where(x => x.Id == assetType.Id).ExecuteDeleteAsync();
        }
    }

    /// <summary>
    /// Builds a product type model with an upload named imageName; the content is a short ASCII
    /// text, not an image, and the length given to FormFile is its byte count.
    /// </summary>
    private static ProductTypeModel Model(string alias, string imageName)
    {
        var bytes = Encoding.ASCII.GetBytes("not really a png");
        return new ProductTypeModel
        {
            ProductNo = 4242,
            Alias = alias,
            Code = alias,
            Image = new FormFile(new MemoryStream(bytes), 0, bytes.Length, "Image", imageName)
        };
    }

    /// <summary>
    /// Reads a value until done accepts it: at most 101 reads 100 ms apart, about 10 s in all. On
    /// the last read, the assert fails with the last value in its message. For example, a cache
    /// that refreshes after 350 ms is seen on the fifth read, at about 400 ms.
    /// </summary>
    private static async Task<T> WaitForAsync<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        for (var attempt = 0; ; attempt++)
        {
            var value = await read();
            // attempt reaches 100 after 100 delays; there the loop ends whether or not done holds,
            // and the assert decides.
            if (done(value) || attempt == 100)
            {
                Assert.True(done(value), $"still {value} after 10 s");
                return value;
            }

            await Task.Delay(100);
        }
    }
}
