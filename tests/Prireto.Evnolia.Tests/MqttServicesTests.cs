/*
 * Tests EquipmentConfigurationServices with config rows written in SQL and a device played on the
 * MQTT broker. Each instance has its own serial number. AddEquipmentAsync stores a base address
 * for it, and AddSoftwareProductAsync stores a product with version 1.2. StartDeviceAsync answers
 * requests under that base, and RemoveAsync deletes the rows in finally. The device must be
 * subscribed before LoadEquipmentConfiguration is called, since that call waits for its answers.
 */
using Microsoft.EntityFrameworkCore;
using MQTTnet;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Integration.MQTT.Extensions;
using Prireto.Integration.MQTT.Interfaces;

namespace Prireto.Evnolia.Tests;

/// <summary>
/// EquipmentConfigurationServices over the MQTT library: each test stores its own equipment and software product,
/// and plays the device by answering the requests on the broker.
/// </summary>
[Collection(HostCollection.Name)]
public class MqttServicesTests(HostFixture host)
{
    private readonly string _serialNo = $"mqtt-services-{Guid.NewGuid():N}";

    private string BaseAddress => $"mt/via/{_serialNo}/mon-1";

    /// <summary>
    /// ExecuteSqlAsync turns each interpolated value of the FormattableString into a parameter.
    /// </summary>
    private async Task SqlAsync(FormattableString sql)
    {
        await using var context = host.Get<IEvnoliaConfigDataContextFactory>().Create();
        await context.Database.ExecuteSqlAsync(sql);
    }

    /// <summary>
    /// Stores BaseAddress, mt/via/{serial}/mon-1, for this serial number.
    /// </summary>
    private Task AddEquipmentAsync() =>
        SqlAsync($"INSERT INTO config.equipment_configurations (serial_no, base_address) VALUES ({_serialNo}, {BaseAddress})");

    /// <summary>
    /// The CTE inserts the product and, in the same statement, its version 1.2 under the id
    /// returned for it.
    /// </summary>
    private Task AddSoftwareProductAsync() => SqlAsync($"""
        WITH product AS (INSERT INTO config.software_products (product_no) VALUES ({_serialNo}) RETURNING id)
        INSERT INTO config.software_versions (software_product_id, version) SELECT id, '1.2' FROM product
        """);

    /// <summary>
    /// Removes the equipment row by serial number and the product by product number.
    /// </summary>
    private async Task RemoveAsync()
    {
        await SqlAsync($"DELETE FROM config.equipment_configurations WHERE serial_no = {_serialNo}");
        await SqlAsync($"DELETE FROM config.software_products WHERE product_no = {_serialNo}");
    }

    /// <summary>The device: answers each request on <c>{base}/{cpu|mcu}/req/{command}</c> on the matching res topic.</summary>
    private async Task<IMqttClient> StartDeviceAsync(Dictionary<string, string> answers)
    {
        var device = host.Get<IMqttClientProvider>().CreateClient();
        // The handler is attached before connecting and subscribing, so no request arrives without
        // it. A request on base/mcu/req/system_settings is answered on
        // base/mcu/res/system_settings with answers["system_settings"].
        device.ApplicationMessageReceivedAsync += args =>
        {
            var topic = args.ApplicationMessage.Topic;
            return device.PublishStringAsync(topic.Replace("/req/", "/res/"), answers[topic.Split('/')[^1]]);
        };
        await device.ConnectAsync(host.Get<IMqttClientSettingsProvider>().Get().ToClientOptions());
        // + matches one level (cpu or mcu) and # everything after req.
        await device.SubscribeAsync($"{BaseAddress}/+/req/#");
        return device;
    }

    [Fact]
    public async Task Load_reads_the_MCU_settings_and_the_CPU_applications_from_the_device()
    {
        using var device = await StartDeviceAsync(new()
        {
            ["system_settings"] = """{"DpmSerial": "DPM-7", "McuFWVwersion": "4.1", "CompanyId": "via"}""",
            ["application_info"] = """{"Applications": [{"Name": "avms", "Versions": ["10.0", "1.2", "9.4"], "Location": "/opt/avms"}]}"""
        });
        try
        {
            // The equipment row is stored after the device is subscribed, so the first request
            // finds it listening.
            await AddEquipmentAsync();

            var response = host.Get<IEquipmentConfigurationServices>().LoadEquipmentConfiguration(_serialNo);

            Assert.True(response.IsSuccess, response.Message);
            Assert.Equal(BaseAddress, response.Value.BaseAddress);
            Assert.Equal("DPM-7", response.Value.DpmSerialNo);
            Assert.Equal("4.1", response.Value.McuFWVwersion);
            var software = Assert.Single(response.Value.InstalledSoftware);
            // The versions 10.0, 1.2 and 9.4 come back in numeric order, 1.2,9.4,10.0, with the
            // highest as the deployed version. Plain string order would give 1.2,10.0,9.4.
            Assert.Equal(("avms", "10.0", "1.2,9.4,10.0", "/opt/avms"),
                (software.DeployedName, software.DeployedVersion, software.DeployedVersions, software.DeployedLocation));
        }
        finally
        {
            await device.DisconnectAsync();
            await RemoveAsync();
        }
    }

    [Fact]
    public void Load_of_an_unknown_serial_number_fails()
    {
        // No equipment row exists for this fresh serial number.
        var response = host.Get<IEquipmentConfigurationServices>().LoadEquipmentConfiguration(_serialNo);

        Assert.False(response.IsSuccess);
        Assert.Contains("Base address not found", response.Message);
    }

    [Fact]
    public async Task Load_fails_when_the_device_does_not_answer_in_time()
    {
        try
        {
            await AddEquipmentAsync();

            var response = host.Get<IEquipmentConfigurationServices>().LoadEquipmentConfiguration(_serialNo);

            Assert.False(response.IsSuccess);
            // The equipment row exists but nothing answers. The message names the mcu
            // system_settings response topic, so this test takes about 5 s.
            Assert.Equal($"No answer on [{BaseAddress}/mcu/res/system_settings] within 5 seconds", response.Message);
        }
        finally
        {
            await RemoveAsync();
        }
    }

    [Fact]
    public async Task Update_accepts_a_stored_software_product_version()
    {
        try
        {
            await AddSoftwareProductAsync();

            // One response comes back for the one serial number; no equipment row is stored for
            // it.
            var response = Assert.Single(host.Get<IEquipmentConfigurationServices>()
                .UpdateEquipmentConfigurations([_serialNo], _serialNo, "1.2"));

            Assert.True(response.Success, response.Message);
            Assert.Equal(_serialNo, response.SerialNo);
        }
        finally
        {
            await RemoveAsync();
        }
    }

    /// <summary>
    /// In the first case the product is unknown. In the second, null stands for this test's own
    /// product, with version 9.9, which was never stored. Messages are compared by prefix only.
    /// </summary>
    [Theory]
    [InlineData("unknown-product", "1.2", "Software product not found")]
    [InlineData(null, "9.9", "Software version not found")]
    public async Task Update_fails_for_an_unknown_software_product_or_version(string? productNo, string version, string message)
    {
        try
        {
            await AddSoftwareProductAsync();

            var response = Assert.Single(host.Get<IEquipmentConfigurationServices>()
                .UpdateEquipmentConfigurations([_serialNo], productNo ?? _serialNo, version));

            Assert.False(response.Success);
            Assert.StartsWith(message, response.Message);
        }
        finally
        {
            await RemoveAsync();
        }
    }
}
