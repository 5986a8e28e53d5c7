/*
 * Gathers a device's configuration by serial number and reports software update results.
 * LoadEquipmentConfiguration resolves the serial number to a base address. It then queries MCU and
 * then CPU management services at that address, merging each answer into one
 * EquipmentConfiguration before adding the software products. The first failing step ends the
 * chain with an error response that still carries the partly filled configuration.
 * UpdateEquipmentConfigurations checks that the product and version exist, then builds one result
 * per address without calling any device service.
 */
using Prireto.Common.Core;
using Prireto.Integration.Fortigate.Interfaces;
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Prireto.Integration.MQTT.Domain.Cpu;
using Prireto.Integration.MQTT.Domain.Mcu;
using Prireto.Integration.MQTT.Interfaces;
using Prireto.Evnolia.Domain.Config;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.Extensions;
using Microsoft.Extensions.Logging;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;

namespace Prireto.Evnolia.Services.API.Services;

public class EquipmentConfigurationServices : IEquipmentConfigurationServices
{
    private readonly ILogger<EquipmentConfigurationServices> _logger;
    private readonly IOdooVehicleServices _odooVehicleServices;
    private readonly IEvnoliaConfigDataServices _evnoliaConfigDataServices;
    private readonly IMqttMcuManagementServices _mqttMcuManagementServices;
    private readonly IMqttCpuManagementServices _mqttCpuManagementServices;
    private readonly IMqttDataAccessServices _mqttDataAccessServices;
    private readonly IFortigateServices _fortigateServices;
    public EquipmentConfigurationServices(
        IOdooVehicleServices odooVehicleServices, 
        IEvnoliaConfigDataServices evnoliaConfigDataServices,
        IMqttMcuManagementServices mqttMcuManagementServices,
        IMqttCpuManagementServices mqttCpuManagementServices,
        IMqttDataAccessServices mqttDataAccessServices, 
        IFortigateServices fortigateServices, 
        ILoggerFactory loggerFactory)
    {
        _odooVehicleServices = odooVehicleServices;
        _evnoliaConfigDataServices = evnoliaConfigDataServices;
        _mqttMcuManagementServices = mqttMcuManagementServices;
        _mqttCpuManagementServices = mqttCpuManagementServices;
        _mqttDataAccessServices = mqttDataAccessServices;
        _fortigateServices = fortigateServices;
        _logger = loggerFactory.CreateLogger<EquipmentConfigurationServices>();
    }

    public Response<EquipmentConfiguration> LoadEquipmentConfiguration(string serialNo)
    {
        // The configuration is created before any lookup, so even error responses return an object
        // holding the serial number.
        var equipmentConfiguration = new EquipmentConfiguration(serialNo);
        
        //get baseaddres by serialNo
        var baseAddress = _evnoliaConfigDataServices.GetBaseAddressBySerialNo(serialNo);
        // A null or empty address stops the chain here, before any MCU or CPU call is made.
        if (string.IsNullOrEmpty(baseAddress))
        {
            return Response<EquipmentConfiguration>.Error(equipmentConfiguration, $"Base address not found for serialNo[{serialNo}]", nameof(LoadEquipmentConfiguration));
        }
        equipmentConfiguration.BaseAddress = baseAddress;
        
        var mcuConfigurationResponse = _mqttMcuManagementServices.GetMcuConfiguration(baseAddress);
        if (!mcuConfigurationResponse.IsSuccess)
        {
            return Response<EquipmentConfiguration>.Error(equipmentConfiguration, mcuConfigurationResponse.Message, nameof(LoadEquipmentConfiguration));
        }
        // This runs only after IsSuccess is true, and the null-forgiving operator relies on a
        // successful response carrying a value.
        equipmentConfiguration.UpdateFrom(mcuConfigurationResponse.Value!);
        
        var cpuApplicationInfoResponse = _mqttCpuManagementServices.GetApplicationInfo(baseAddress);
        if (!cpuApplicationInfoResponse.IsSuccess)
        {
            return Response<EquipmentConfiguration>.Error(equipmentConfiguration, cpuApplicationInfoResponse.Message, nameof(LoadEquipmentConfiguration));
        }
        equipmentConfiguration.UpdateFrom(cpuApplicationInfoResponse.Value!);

        // Software products get no success check. The final response is a success whenever the
        // address, MCU and CPU steps succeed and nothing throws.
        var softwareProducts = _evnoliaConfigDataServices.LoadSoftwareProducts();
        equipmentConfiguration.UpdateFrom(softwareProducts);
        
        return Response<EquipmentConfiguration>.Success(equipmentConfiguration, "", nameof(LoadEquipmentConfiguration));
    }

    /// <summary>
    /// Early failures return a list with a single entry that names the first serial number and has
    /// an empty address. An empty serialNrs list makes that indexing throw.
    /// </summary>
    public IList<EquipmentConfigurationUpdateResponse> UpdateEquipmentConfigurations(IList<string> serialNrs, string productNo, string version)
    {
        var updateResponses = new List<EquipmentConfigurationUpdateResponse>();

        var softwareProduct = LoadSoftwareProductByProductNo(productNo);
        if (softwareProduct is null)
        {
            var response = new EquipmentConfigurationUpdateResponse()
            {
                Address = string.Empty,
                SerialNo = serialNrs![0],
                Success = false,
                Message = $"Software product not found. ProductNo=[{productNo}]"
            };
            updateResponses.Add(response);
            return updateResponses;
        }

        // Version matching ignores case, so a version given as "v1" matches a stored "V1".
        var softwareVersion = softwareProduct!.Versions.FirstOrDefault(item =>
            string.Compare(item.Version, version, StringComparison.InvariantCultureIgnoreCase) == 0);
        if (softwareVersion is null)
        {
            var response = new EquipmentConfigurationUpdateResponse()
            {
                Address = string.Empty,
                SerialNo = serialNrs![0],
                Success = false,
                Message = $"Software version not found for product[{productNo}]",
            };
            updateResponses.Add(response);
            return updateResponses;
        }
        
        // The address list is built from fixed values. Each address yields one entry marked
        // successful with message "OK", naming the first serial number.
        var mqttAddresses = new List<IMqttAddress>()
        {
            new MqttCpuAddress("mt","via", "199", "mon-1")
        };
        foreach (var mqttAddress in mqttAddresses)
        {
            var updateResponse = new EquipmentConfigurationUpdateResponse()
            {
                Address = mqttAddress.FullAddress,
                SerialNo = serialNrs![0],
                Success = true,
                Message = "OK"
            };
            updateResponses.Add(updateResponse);
        }

        return updateResponses;
    }

    /// <summary>
    /// Passes the product number straight to the config data service. A null result from it is what
    /// UpdateEquipmentConfigurations treats as an unknown product.
    /// </summary>
    public SoftwareProduct LoadSoftwareProductByProductNo(string productNo)
    {
        var softwareProduct = _evnoliaConfigDataServices.LoadSoftwareProductByProductNo(productNo);
        return softwareProduct;
    }
}
