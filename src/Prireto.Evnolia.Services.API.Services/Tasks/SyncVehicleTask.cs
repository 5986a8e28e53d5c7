/*
 * Turns a queued JSON heartbeat into a vehicle record and sends it to two places: first the
 * onboarding service, then the Odoo data-access service. The asset type name is looked up from the
 * heartbeat's vehicle id before the record is built. The asset type id read back from the
 * onboarding DTO is copied onto the Odoo vehicle before the Odoo write. Settings are read once in
 * the constructor, so later changes to them reach only tasks built afterwards.
 */
using System.Text.Json;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Extensions;
using Prireto.Integration.Odoo.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.Tasks;

public class SyncVehicleTask
{
    private IOdooCqrsDataAccessServices _odooCqrsDataAccessServices;
    private IVehicleOnboardingServices _vehicleOnboardingServices;
    private IAssetTypeProvider _assetTypeProvider;

    private string _jobData;
    private string _operatorName;

    private readonly VehicleInfoSettings _vehicleInfoSettings;
    private readonly ILogger<SyncVehicleTask> _logger;

    public SyncVehicleTask(
        IOdooCqrsDataAccessServices odooCqrsDataAccessServices,
        IVehicleOnboardingServices vehicleOnboardingServices,
        IVehicleInfoSettingsProvider vehicleInfoSettingsProvider,
        IAssetTypeProvider assetTypeProvider,
        string jobData,
        string operatorName,
        ILoggerFactory loggerFactory)
    {
        _odooCqrsDataAccessServices = odooCqrsDataAccessServices;
        _vehicleOnboardingServices = vehicleOnboardingServices;
        _assetTypeProvider = assetTypeProvider;
        _jobData = jobData;
        _operatorName = operatorName;
        _vehicleInfoSettings = vehicleInfoSettingsProvider.Get();

        _logger = loggerFactory.CreateLogger<SyncVehicleTask>();
    }

    public async Task<bool> ExecuteAsync()
    {
        try
        {
            var mqttMessageOnline = JsonSerializer.Deserialize<MTMqttHeartbeat>(_jobData);
            if (mqttMessageOnline != null)
            {
                var vehicleNo = mqttMessageOnline.VehicleId;
                // The same vehicle id feeds both the asset type lookup and ToVehicle, so the Odoo
                // record and the onboarding DTO describe one vehicle.
                var assetType = _assetTypeProvider.GetAssetTypeName(vehicleNo);
                var odooVehicle = mqttMessageOnline.ToVehicle(vehicleNo, _operatorName, assetType);
                var assetVehicle = new VehicleDto
                {
                    Id = odooVehicle.VehicleNo,
                    Name = odooVehicle.Name
                };

                // skipProducts is the negation of DoesUpdateProducts: with that setting false,
                // product data is skipped during the sync.
                await _vehicleOnboardingServices.SyncVehicleAsync(assetVehicle, skipProducts: !_vehicleInfoSettings.DoesUpdateProducts);

                // AssetTypeId is read from the DTO only after the sync call, so the sync must stay
                // first for any value it assigns to reach the Odoo record.
                odooVehicle.AssetId = assetVehicle.AssetTypeId;

                await _odooCqrsDataAccessServices.AddOrUpdateVehicleAsync(odooVehicle);
            }
            else
            {
                _logger.LogWarning("SyncVehicleTask.Execute (Async) . Failed to Deserialize JobData [{jobData}.", _jobData);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,"Error SyncVehicleTask.Execute (Async) with message: [{errorMessage}]", ex.Message);
        }

        // True is returned on success, on a failed deserialization and after an exception alike.
        return true;
    }
}
