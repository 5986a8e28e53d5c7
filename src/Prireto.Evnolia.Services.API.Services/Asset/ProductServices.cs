/*
 * Builds the product list for one vehicle from two sources, and stores product property values
 * taken from MQTT payloads. GetProductsAsync starts loading the product types and the latest
 * loader_json MQTT message per topic, reads the vehicle's IP camera config over a network shell
 * command while those loads run, and then merges both through ProductDtoBuilder. The merge uses a
 * dictionary keyed by vehicle, product type and module, so a camera entry replaces an MQTT entry
 * with the same key. GetProductsFromIpCamConfigAsync uses only the camera source.
 * SaveProductProperty copies values at mapped JSON paths into DEM or DPM property rows, creating
 * the product and property rows the first time it sees them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Prireto.Common.Core;
using Prireto.Common.Core.Extensions;
using Prireto.Common.Network.Domain;
using Prireto.Common.Network.Interfaces;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.AppCode;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Prireto.Common.Core.Utils;
using Prireto.Common.Core.Configuration;
using Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;

namespace Prireto.Evnolia.Services.API.Services.Asset;

/// <summary>
/// Holds no per-request state apart from injected services and settings read once in the
/// constructor, so every call builds its own dictionaries, builders and data contexts.
/// </summary>
public class ProductServices : IProductServices
{
    /// <summary>
    /// Static, so the configuration is loaded once for the type and shared by every instance.
    /// </summary>
    private static readonly IConfigurationRoot Config = ConfigurationHelper.Get();

    private readonly IEvnoliaAssetDataContextFactory _assetDataContextFactory;
    private readonly IMqttDataAccessServices _mqttDataAccessServices;
    private readonly IProductTypeProvider _productTypeProvider;
    private readonly OperatorInfoSettings _operatorInfoSettings;
    private readonly VehicleInfoSettings _vehicleInfoSettings;
    private readonly INetworkCommandFactory _networkCommandFactory;
    private readonly string _workingDir;
    private readonly ILogger<ProductServices> _logger;

    /// <summary>
    /// The identity used to merge products. A record struct compares by value, so two products with
    /// vehicle "V1", product type 3 and module "A" map to the same entry, and the later write
    /// replaces the earlier one.
    /// </summary>
    private readonly record struct ProductKey(
        string VehicleId,
        int ProductTypeId,
        string Module
    );

    public ProductServices(
        IMqttDataAccessServices mqttDataAccessServices,
        IEvnoliaAssetDataContextFactory assetDataContextFactory,
        IOperatorInfoSettingsProvider operatorInfoSettingsProvider,
        IVehicleInfoSettingsProvider vehicleInfoSettingsProvider,
        IProductTypeProvider cachedProductTypeProvider,
        IVehicleDataServices vehicleDataServices,
        INetworkCommandFactory networkCommandFactory,
        ILoggerFactory loggerFactory
    )
    {
        _mqttDataAccessServices = mqttDataAccessServices;
        _assetDataContextFactory = assetDataContextFactory;
        _productTypeProvider = cachedProductTypeProvider;
        _networkCommandFactory = networkCommandFactory;

        // Settings are read once here. Later changes seen by the providers do not reach an
        // existing instance.
        _operatorInfoSettings = operatorInfoSettingsProvider.Get();
        _vehicleInfoSettings = vehicleInfoSettingsProvider.Get();

        _workingDir = Config.GetString("Application:WorkingDirectory");

        _logger = loggerFactory.CreateLogger<ProductServices>();
    }

    /// <summary>
    /// Projects a product onto the three fields that decide whether two products are the same entry
    /// in the merge dictionaries.
    /// </summary>
    private static ProductKey ToKey(ProductDto product)
    {
        return new ProductKey(product.VehicleId, product.ProductTypeId, product.Module);
    }

    /// <summary>
    /// Returns an error response carrying the exception message rather than throwing. A null or
    /// invalid IP address only drops the camera products; it does not fail the call.
    /// </summary>
    public async Task<Response<IList<ProductDto>>> GetProductsAsync(string vehicleNo, string ipAddress)
    {
        try
        {
            var productTypesTask =
                _productTypeProvider.GetProductTypesAsync();

            var mqttTask =
                _mqttDataAccessServices.LoadLatestGroupedMessagesByCriteriaAsync(
                    GetMqttMessagesWhereClause(vehicleNo),
                    GetMqttMessagesGroupClause()
                );

            // Runs synchronously while the two tasks above are in flight, so the network round
            // trip overlaps with the database loads. The using statement disposes the wrapped JSON
            // document when the method exits.
            using var ipCamConfigJson =
                FetchIpCamConfigJson(vehicleNo, ipAddress);

            // Both tasks have completed after this await, so reading Result below returns at once
            // and does not block.
            await Task.WhenAll(productTypesTask, mqttTask);

            var productTypes = productTypesTask.Result;
            var mqttMessages = mqttTask.Result;

            // Sized at twice the message count with a floor of 16, because one message can yield
            // several products. For example, 5 messages give a capacity of 16 and 20 messages give
            // 40.
            var productDict =
                new Dictionary<ProductKey, ProductDto>(
                    capacity: Math.Max(16, mqttMessages.Count * 2)
                );

            var builder =
                new ProductDtoBuilder(
                    vehicleNo,
                    productTypes
                );

            // 1️⃣ MQTT messages
            foreach (var message in mqttMessages)
            {
                var productsFromMessage =
                    builder.BuildProductsFromMqtt(
                        message,
                        _vehicleInfoSettings.R5Slot.ToString()
                    );

                foreach (var product in productsFromMessage)
                {
                    // Assigning through the indexer rather than calling Add means a later message
                    // with the same key replaces an earlier one instead of throwing.
                    productDict[ToKey(product)] = product;
                }
            }

            // 2️⃣ IPCam config (overrides duplicates)
            if (ipCamConfigJson != null)
            {
                var productsFromIpCam =
                    builder.BuildProductsFromIpCamConfig(
                        ipCamConfigJson
                    );

                foreach (var product in productsFromIpCam)
                {
                    // Runs after the MQTT loop, so for the same vehicle, type and module the
                    // camera config version wins.
                    productDict[ToKey(product)] = product;
                }
            }
            
            var allProducts =
                new List<ProductDto>(productDict.Count);

            // Output order follows dictionary enumeration, which is not a sort order that callers
            // should rely on.
            allProducts.AddRange(productDict.Values);

            return Response<IList<ProductDto>>.Success(
                allProducts,
                "",
                nameof(GetProductsAsync)
            );
        }
        catch (Exception exc)
        {
            _logger.LogError(
                exc,
                "Error on GetProductsAsync with exception: [{exceptionMessage}]",
                exc.Message
            );

            return Response<IList<ProductDto>>.Error(
                exc.Message,
                nameof(GetProductsAsync)
            );
        }
    }

    /// <summary>
    /// Same merge as GetProductsAsync but with the camera config as the only source. If the config
    /// cannot be fetched, the result is an empty success list rather than an error.
    /// </summary>
    public async Task<Response<IList<ProductDto>>> GetProductsFromIpCamConfigAsync(string vehicleNo, string ipAddress)
    {
        try
        {
            var productTypesTask =
                _productTypeProvider.GetProductTypesAsync();

            await Task.WhenAll(productTypesTask);

            var productTypes = productTypesTask.Result;

            using (var ipCamConfigJson =
                FetchIpCamConfigJson(vehicleNo, ipAddress))
            {
                var productDict =
                    new Dictionary<ProductKey, ProductDto>();

                var builder =
                    new ProductDtoBuilder(
                        vehicleNo,
                        productTypes
                    );
                
                if (ipCamConfigJson != null)
                {
                    var productsFromIpCam =
                        builder.BuildProductsFromIpCamConfig(
                            ipCamConfigJson
                        );

                    foreach (var product in productsFromIpCam)
                    {
                        productDict[ToKey(product)] = product;
                    }
                }
                
                var allProducts =
                    new List<ProductDto>(productDict.Count);

                allProducts.AddRange(productDict.Values);

                return Response<IList<ProductDto>>.Success(
                    allProducts,
                    "",
                    nameof(GetProductsFromIpCamConfigAsync)
                );
            }
        }
        catch (Exception exc)
        {
            _logger.LogError(
                exc,
                "Error on GetProductsFromIpCamConfigAsync with exception: [{exceptionMessage}]",
                exc.Message
            );

            return Response<IList<ProductDto>>.Error(
                exc.Message,
                nameof(GetProductsFromIpCamConfigAsync)
            );
        }
    }

    /// <summary>
    /// Throws from JSON parsing or data access go to the caller, because there is no try/catch
    /// here. An empty or whitespace payload returns an error response before any database work.
    /// </summary>
    public async Task<Response<bool>> SaveProductProperty(MTMqttMessage message)
    {
        if (string.IsNullOrEmpty(message.PayloadJson) ||
            string.IsNullOrWhiteSpace(message.PayloadJson))
        {
            return Response<bool>.Error("No message", "SaveProductProperty");
        }

        await using var repo = _assetDataContextFactory.Create("SaveProductProperty");
        var jObj = JObject.Parse(message.PayloadJson);

        // Loads every product type property. Only those with a non-empty MappedPropertyName1,
        // which is used as the JSON path into the payload, do any work.
        var productTypeProperties = repo.ProductTypeProperties.ToArray();
        var vehicleId = message.VehicleId;

        bool repoDirty = false;
        foreach (var prop in productTypeProperties)
        {
            // only proceed if MappedPropertyName1 value is not NULL
            if (!string.IsNullOrEmpty(prop.MappedPropertyName1))
            {
                var productType = repo.ProductTypes.FirstOrDefault(p => p.Id == prop.ProductTypeId);
                // The product is identified by vehicle, product type and the message's UnitTokenId
                // used as the module. Its DEM and DPM property collections are loaded eagerly so
                // the lookups below run in memory.
                var product = repo.Products
                .Include(x => x.Vehicle)
                .Include(x => x.DemProperties)
                .Include(x => x.DpmProperties)
                .AsSplitQuery()
                .FirstOrDefault(p => p.VehicleId == vehicleId && p.ProductTypeId == prop.ProductTypeId && p.Module == message.UnitTokenId);
                
                if (productType != null)
                {
                    if (product == null)
                    {
	                // The product's Payload is the system_status token as text. It falls back to
	                // "{}" when that token is missing or empty.
	                var systemStatus = jObj["system_status"]?.ToString();
	                if (string.IsNullOrEmpty(systemStatus))
	                {
	                    systemStatus = "{}";
	                }
	                
                        product = new ProductDto
                        {
                            ProductTypeId = prop.ProductTypeId,
                            VehicleId = vehicleId,
                            Module = message.UnitTokenId,
                            Payload = systemStatus,
                            ProductType = productType
                        };
                        product.SetKindUtc(false);
                        repo.Products.Add(product);
                        repoDirty = true;
                    }

                    // SelectToken returns null when the path is absent, so a missing field is
                    // stored, or compared, as a null value.
                    var value = jObj.SelectToken(prop.MappedPropertyName1)?.Value<string>();
                    // Matching is case-insensitive and checks DEM first. An alias such as "dem-1"
                    // goes to the DEM branch, and an alias with neither text adds no property row.
                    if (productType.Alias.Contains("DEM", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var demProp = product.DemProperties.FirstOrDefault(x =>
                            x.ProductTypeId == productType.Id &&
                            x.ProductTypePropertyId == prop.Id &&
                            x.Module == message.UnitTokenId &&
                            x.VehicleId == vehicleId);

                        if (demProp == null)
                        {
                            demProp = new DemPropertyDto
                            {
                                VehicleId = vehicleId,
                                Module = message.UnitTokenId,
                                ProductTypePropertyId = prop.Id,
                                ProductTypeId = productType.Id,
                                Value = value
                            };

                            _logger.LogDebug($"Attempting to add: VehicleId={demProp.VehicleId}, ProductTypeId={demProp.ProductTypeId}, Module={demProp.Module}, ProductTypePropertyId={demProp.ProductTypePropertyId}");

                            demProp.SetKindUtc(false);
                            product.DemProperties.Add(demProp);
                            repoDirty = true;
                        }
                        else if (demProp.Value != value)
                        {
                            demProp.Value = value;
                            repoDirty = true;
                        }
                    }
                    else if (productType.Alias.Contains("DPM", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var dpmProp = product.DpmProperties.FirstOrDefault(x =>
                            x.ProductTypeId == productType.Id &&
                            x.ProductTypePropertyId == prop.Id &&
                            x.Module == message.UnitTokenId &&
                            x.VehicleId == vehicleId);

                        if (dpmProp == null)
                        {
                            dpmProp = new DpmPropertyDto
                            {
                                VehicleId = vehicleId,
                                Module = message.UnitTokenId,
                                ProductTypePropertyId = prop.Id,
                                ProductTypeId = productType.Id,
                                Value = value
                            };

                            _logger.LogDebug($"Attempting to add: VehicleId={dpmProp.VehicleId}, ProductTypeId={dpmProp.ProductTypeId}, Module={dpmProp.Module}, ProductTypePropertyId={dpmProp.ProductTypePropertyId}");

                            dpmProp.SetKindUtc(false);
                            product.DpmProperties.Add(dpmProp);
                            repoDirty = true;
                        }
                        else if (dpmProp.Value != value)
                        {
                            dpmProp.Value = value;
                            repoDirty = true;
                        }
                    }

                    // Saving inside the loop persists a newly added product. A later property of
                    // the same product type then finds that product through the query above
                    // instead of creating a second one, because the query reads the database and
                    // not entities that are pending.
                    if (repoDirty)
                    {
                        await repo.SaveChangesAsync();
                    }
                }
            }
        }

        return Response<bool>.Success(true, "", nameof(SaveProductProperty));
    }

    /// <summary>
    /// Returned as expression trees rather than delegates, so the MQTT data access can inspect the
    /// filter. It keeps only the given vehicle's messages whose second topic part is loader_json.
    /// </summary>
    private static System.Linq.Expressions.Expression<Func<Integration.MQTT.DataAccess.Domain.MqttMessageDto, bool>>
        GetMqttMessagesWhereClause(string vehicleNo)
    {
        return item => item.VehicleId == vehicleNo && item.XtrTopicPart2 == "loader_json";
    }

    /// <summary>
    /// Groups by full topic, so the load returns the latest message for each distinct topic.
    /// </summary>
    private static System.Linq.Expressions.Expression<Func<Integration.MQTT.DataAccess.Domain.MqttMessageDto, string>>
        GetMqttMessagesGroupClause()
    {
        return item => item.Topic;
    }
    
    /// <summary>
    /// Returns null when the IP address is not valid or the command fails, and only the failure
    /// case is logged. A null result means no camera products. A non-null result is disposable and
    /// is owned by the caller.
    /// </summary>
    private JsonWithDocument? FetchIpCamConfigJson(string vehicleNo, string ipAddress)
    {
        string? ipCamConfigRaw = null;

        if (ipAddress.IsValidIpAddress())
        {
            var response = ExecuteNetworkCommand(vehicleNo, ipAddress);

            if (response.Success)
            {
                ipCamConfigRaw = response.Content;
            }
            else
            {
                _logger.LogWarning(
                    "Unable to get ipcamconfig.json for vehicle [{vehicleNo}] and IP [{ipAddress}] with exception [{exceptionMessage}]",
                    vehicleNo,
                    ipAddress,
                    response.Message
                );
            }
        }

        return ipCamConfigRaw == null
            ? null
            : new JsonWithDocument(ipCamConfigRaw);
    }

    /// <summary>
    /// A null command from the factory becomes a failed response rather than an exception, so the
    /// caller handles it like any other fetch failure. Execute runs synchronously on the calling
    /// thread.
    /// </summary>
    private NetworkCommandResponse ExecuteNetworkCommand(string vehicleNo, string ipAddress)
    {
        var credentials = BuildNetworkClientCredentials(ipAddress);
        var commandParameters = BuildCommandParameters();

        var networkCommand = _networkCommandFactory.Build(
            credentials,
            $"Fetch IP Cam config of {vehicleNo}",
            commandParameters
        );

        if (networkCommand == null)
        {
            return new NetworkCommandResponse
            {
                Success = false,
                Message = "Network command is null"
            };
        }

        return networkCommand.Execute();
    }

    /// <summary>
    /// Tells the network command to run one shell command that prints the camera config file, so
    /// the response content is the raw file text.
    /// </summary>
    private static IList<KeyValuePair<string, string>> BuildCommandParameters()
    {
        var commandText = "cat /opt/mnp/config/ipcamConfig.json";

        var parameters = new List<KeyValuePair<string, string>>
        {
            new("SshCommandType", "RunShellCommand"),
            new("ShellCommand", commandText)
        };

        return parameters;
    }

    /// <summary>
    /// Connects to the vehicle's IP with the default username and password from the vehicle
    /// settings, so every vehicle is reached with the same credentials.
    /// </summary>
    private NetworkClientCredentials BuildNetworkClientCredentials(string ipAddress)
    {
        var credentials = new NetworkClientCredentials
        {
            Host = ipAddress,
            UserName = _vehicleInfoSettings.DefaultUsername,
            Password = _vehicleInfoSettings.DefaultPassword
        };

        return credentials;
    }
}
