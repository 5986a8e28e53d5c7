/*
 * Hands out build sessions, each a new VehicleStatusSimpleInfoBuildSession wired with the same
 * injected settings providers, DEM IP provider, display configuration services, GTFS store,
 * monitor check resolver and logger factory. The factory keeps no per-request data, and each
 * session owns its own lists and lookups, so data added to one session does not show in another.
 */
using Prireto.Integration.MQTT.Interfaces;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Prireto.Evnolia.Services.API.Services.Utils;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.AppCode;
public class VehicleStatusSimpleInfoFactory : IVehicleStatusSimpleInfoFactory
{
    /// <summary>
    /// Providers are held rather than their settings, so each session reads settings at the time it
    /// is created.
    /// </summary>
    private IVehicleInfoSettingsProvider _vehicleInfoSettingsProvider;
    private IMqttClientSettingsProvider _mqttClientSettingsProvider;
    private IOperatorInfoSettingsProvider _operatorInfoSettingsProvider;
    private IDemIpAddressProvider _demIpAddressProvider;
    private IDisplayConfigurationServices _displayConfigurationServices;
    private IGtfsApiStore _gtfsApiStore;
    private MonitorOnlineCheckResolver _monitorOnlineCheckResolver;
    private ILoggerFactory _loggerFactory;
    public VehicleStatusSimpleInfoFactory(
        IVehicleInfoSettingsProvider vehicleInfoSettingsProvider,
        IMqttClientSettingsProvider mqttClientSettingsProvider,
        IOperatorInfoSettingsProvider operatorInfoSettingsProvider,
        IDemIpAddressProvider demIpAddressProvider, 
        IDisplayConfigurationServices displayConfigurationServices, 
        IGtfsApiStore gtfsApiStore, 
        MonitorOnlineCheckResolver monitorOnlineCheckResolver, 
        ILoggerFactory loggerFactory)
    {
        _vehicleInfoSettingsProvider = vehicleInfoSettingsProvider;
        _mqttClientSettingsProvider = mqttClientSettingsProvider;
        _operatorInfoSettingsProvider = operatorInfoSettingsProvider;
        _demIpAddressProvider = demIpAddressProvider;
        _displayConfigurationServices = displayConfigurationServices;
        _gtfsApiStore = gtfsApiStore;
        _monitorOnlineCheckResolver = monitorOnlineCheckResolver;
        _loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Creates a new session for building vehicle status simple information.
    /// </summary>
    /// <returns>A new instance of <see cref="VehicleStatusSimpleInfoBuildSession"/>.</returns>
    public IVehicleStatusSimpleInfoBuildSession CreateSession()
    {
        // Each call builds a fresh session with empty collections, so a caller creates one per
        // status build and feeds it through Add before calling GetResultAsync.
        return new VehicleStatusSimpleInfoBuildSession(this._vehicleInfoSettingsProvider, this._mqttClientSettingsProvider, this._operatorInfoSettingsProvider, this._demIpAddressProvider, this._displayConfigurationServices, this._gtfsApiStore, this._monitorOnlineCheckResolver, this._loggerFactory);
    }
}
