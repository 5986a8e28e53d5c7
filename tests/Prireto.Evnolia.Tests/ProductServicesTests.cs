/*
 * Checks how product lists and stored product properties are built from MQTT loader messages. The
 * first test saves one loader message through the MQTT data access, then asks ProductServices for
 * the vehicle's products in three ways; the module names returned show which sources were joined.
 * The second test seeds a product category, a product type with one mapped property, an asset type
 * and a vehicle, feeds loader messages to SaveProductProperty and reads the property rows back.
 * Each test deletes its own rows in a finally block, with referencing rows removed before the rows
 * they point to.
 */
using Microsoft.EntityFrameworkCore;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Integration.MQTT.DataAccess.AppCode;
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Utils;

namespace Prireto.Evnolia.Tests;

/// <summary>
/// ProductServices as the host joins it: products from the loader messages stored by the MQTT library and from the IP
/// camera configuration read over SSH from the device stand-in (stubs/device/answers/ipcam-config.answer).
/// </summary>
[Collection(HostCollection.Name)]
public class ProductServicesTests(HostFixture host)
{
    /// <summary>
    /// Eight hex characters of a new Guid for each test instance, since xUnit builds a new instance
    /// per test, so vehicle ids and names from other tests or runs don't collide.
    /// </summary>
    private readonly string _vehicleId = $"p{Guid.NewGuid().ToString("N")[..8]}";

    /// <summary>
    /// Parses a raw topic and payload into the domain message with the MQTT library's builder;
    /// every topic here has the form mt/via/{vehicle}/{module}/out/status/loader_json.
    /// </summary>
    private static MTMqttMessage Message(string topic, string payload) =>
        MqttMessageBuilder.BuildFromRaw(new RawMqttMessage { Topic = topic, Payload = payload, ReceivedAt = DateTime.UtcNow })!;

    [Fact]
    public async Task Products_of_a_vehicle_come_from_its_loader_messages_and_its_camera_configuration()
    {
        var mqtt = host.Get<IMqttDataAccessServices>();
        // The module in the topic, cpu-1, is what the product list later reports, so this single
        // message is the loader side of the assertions below.
        await mqtt.SaveMessageAsync(Message($"mt/via/{_vehicleId}/cpu-1/out/status/loader_json",
            """{"system_settings": {"module-serial": "12-3456"}}"""));
        try
        {
            var services = host.Get<IProductServices>();

            // Queries the same vehicle three ways: both sources, camera configuration only, and an
            // address that can't be reached.
            var products = await services.GetProductsAsync(_vehicleId, "127.0.0.2");
            var fromCameraConfiguration = await services.GetProductsFromIpCamConfigAsync(_vehicleId, "127.0.0.2");
            var withoutAddress = await services.GetProductsAsync(_vehicleId, "no address");

            Assert.True(products.IsSuccess, products.Message);
            // cam-1 and cam-2 come from the camera configuration answer and cpu-1 from the saved
            // loader message; Order makes the check independent of how the two sources are merged.
            Assert.Equal(["cam-1", "cam-2", "cpu-1"], products.Value.Select(x => x.Module).Order());
            Assert.Equal(["cam-1", "cam-2"], fromCameraConfiguration.Value.Select(x => x.Module).Order());
            // With no usable address only the loader product remains, so a failed configuration
            // read still leaves a list value.
            Assert.Equal(["cpu-1"], withoutAddress.Value.Select(x => x.Module));
        }
        finally
        {
            // Cleanup goes through the concrete MqttDataContext and deletes every message stored
            // for this test's vehicle id.
            using var context = (MqttDataContext)host.Get<IMqttDataContextFactory>().Create();
            await context.Messages.Where(x => x.VehicleId == _vehicleId).ExecuteDeleteAsync();
        }
    }

    [Fact]
    public async Task Loader_message_saves_the_mapped_properties_of_a_monitor_once_with_the_latest_value()
    {
        await using var context = host.Get<IEvnoliaAssetDataContextFactory>().Create();
        // The category name and the product type code both carry the test id, so they can't clash
        // with existing rows.
        var category = new ProductCategoryDto { Name = $"test-{_vehicleId}" };
        context.ProductCategories.Add(category);
        await context.SaveChangesAsync();
        // MappedPropertyName1 is a dotted path into the loader payload: {"display": {"brightness":
        // "80"}} gives 80 for the brightness property.
        var dem = new ProductTypeDto
        {
            ProductNo = 77, Alias = "DEM", Code = $"dem-{_vehicleId}", CategoryId = category.Id,
            Properties = [new ProductTypePropertyDto { Name = "brightness", Label = "Brightness", MappedPropertyName1 = "display.brightness" }]
        };
        context.ProductTypes.Add(dem);
        var assetType = new AssetTypeDto { Class = "Bus", Type = $"BUS-{_vehicleId}", ConfigId = 1, FleetIds = _vehicleId };
        context.AssetTypes.Add(assetType);
        // The asset type is saved first so its generated Id exists before the vehicle refers to
        // it.
        await context.SaveChangesAsync();
        context.Vehicles.Add(new VehicleDto { Id = _vehicleId, Name = _vehicleId, AssetTypeId = assetType.Id });
        await context.SaveChangesAsync();
        try
        {
            var services = host.Get<IProductServices>();
            var message = Message($"mt/via/{_vehicleId}/mon-1/out/status/loader_json", """{"display": {"brightness": "80"}}""");

            // The same message is saved twice and both calls succeed, yet the check below finds a
            // single row, so a repeat updates the row instead of adding one.
            Assert.True((await services.SaveProductProperty(message)).Value);
            Assert.True((await services.SaveProductProperty(message)).Value);
            // An empty payload is reported as a failure and leaves the stored value at 80.
            Assert.False((await services.SaveProductProperty(Message($"mt/via/{_vehicleId}/mon-1/out/status/loader_json", ""))).IsSuccess);

            // AsNoTracking forces values from the database; a tracked query on this long-lived
            // context would hand back the instance it already holds with its old value.
            var saved = Assert.Single(await context.DemProperties.AsNoTracking().Where(x => x.VehicleId == _vehicleId).ToListAsync());
            Assert.Equal(("mon-1", "80"), (saved.Module, saved.Value));

            // A new value for the same module replaces the stored one and still leaves a single
            // row: 80 becomes 60.
            await services.SaveProductProperty(Message($"mt/via/{_vehicleId}/mon-1/out/status/loader_json", """{"display": {"brightness": "60"}}"""));
            saved = Assert.Single(await context.DemProperties.AsNoTracking().Where(x => x.VehicleId == _vehicleId).ToListAsync());
            Assert.Equal("60", saved.Value);
        }
        finally
        {
            // Property and product rows go before the vehicle, the vehicle before its asset type,
            // type properties before their type and the type before its category.
            await context.DemProperties.Where(x => x.VehicleId == _vehicleId).ExecuteDeleteAsync();
            await context.Products.Where(x => x.VehicleId == _vehicleId).ExecuteDeleteAsync();
            await context.Vehicles.Where(x => x.Id == _vehicleId).ExecuteDeleteAsync();
            await context.AssetTypes.Where(x => x.Id == assetType.Id).ExecuteDeleteAsync();
            await context.ProductTypeProperties.Where(x => x.ProductTypeId == dem.Id).ExecuteDeleteAsync();
            await context.ProductTypes.Where(x => x.Id == dem.Id).ExecuteDeleteAsync();
            await context.ProductCategories.Where(x => x.Id == category.Id).ExecuteDeleteAsync();
        }
    }
}
