/*
 * Turns an MQTT heartbeat into a vehicle record and passes it to the onboarding service to sync.
 * Settings are read once in the constructor. When HeartbeatAddOnly is set, the vehicle is looked
 * up first and the method stops if it is found. Otherwise the asset type name is resolved from the
 * vehicle id, ToVehicle builds the vehicle, and its number and name are sent on. Failures are
 * logged rather than thrown.
 */
using Prireto.Common.Core;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Extensions;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Prireto.Evnolia.Services.API.Services;

public class SyncVehicleServices : ISyncVehicleServices
{
    private IVehicleOnboardingServices _vehicleOnboardingServices;
    private IAssetTypeProvider          _assetTypeProvider;
    private IVehicleProvider            _vehicleProvider;

    private readonly OperatorInfoSettings          _operatorInfoSettings;
    private readonly VehicleInfoSettings           _vehicleInfoSettings;
    private readonly ILogger<SyncVehicleServices>  _logger;

    public SyncVehicleServices
    (
        IVehicleOnboardingServices    vehicleOnboardingServices,
        IVehicleInfoSettingsProvider  vehicleInfoSettingsProvider,
        IOperatorInfoSettingsProvider operatorInfoSettingsProvider,
        IAssetTypeProvider            assetTypeProvider,
        IVehicleProvider              vehicleProvider,
        ILoggerFactory                loggerFactory
    )
    {
        _vehicleOnboardingServices = vehicleOnboardingServices;
        _assetTypeProvider         = assetTypeProvider;
        _vehicleProvider           = vehicleProvider;

        // Get is called only here, so both settings objects stay fixed for the lifetime of this
        // instance.
        _operatorInfoSettings = operatorInfoSettingsProvider.Get();
        _vehicleInfoSettings  = vehicleInfoSettingsProvider.Get();
        _logger               = loggerFactory.CreateLogger<SyncVehicleServices>();
    }

    public async Task SyncVehicleAsync(MTMqttHeartbeat heartbeat)
    {
        try
        {
            var vehicleNo = heartbeat.VehicleId;

            if (_operatorInfoSettings.HeartbeatAddOnly)
            {
                var existingVehicleResponse = await _vehicleProvider.GetVehicleByIdAsync(vehicleNo);
                // A successful lookup ends the call with no sync.
                if (existingVehicleResponse.IsSuccess)
                    return;
            }

            var assetTypeName = _assetTypeProvider.GetAssetTypeName(vehicleNo);
            var vehicle = heartbeat.ToVehicle(vehicleNo, _operatorInfoSettings.Name, assetTypeName);
            // Only the vehicle number and name from ToVehicle reach the onboarding service.
            var vehicleDto = new Evnolia.DataAccess.Domain.Asset.VehicleDto { Id = vehicle.VehicleNo, Name = vehicle.Name };
            // The flag passed is the inverse of DoesUpdateProducts.
            var vehicleResponse = await _vehicleOnboardingServices.SyncVehicleAsync(vehicleDto, !_vehicleInfoSettings.DoesUpdateProducts);

            if (!vehicleResponse.IsSuccess)
                _logger.LogWarning("SyncVehicle failed for [{vehicleId}]: {reason}", heartbeat.VehicleId, vehicleResponse.Message);
        }
        catch (DbUpdateException ex) when (ex.InnerException is PostgresException pg && pg.SqlState == "23505")
        {
            _logger.LogWarning("SyncVehicleAsync: Vehicle [{vehicleId}] already exists, skipping.", heartbeat.VehicleId);
        }
        catch (Exception ex)
        {
            // Every other exception is swallowed here, so callers never see a failed sync.
            _logger.LogError(ex, "Error SyncVehicleAsync [{errorMessage}]", ex.Message);
        }
    }
}
