/*
 * Creates build sessions for vehicle status information, holding the shared stores, settings
 * providers, resolver and logger factory that each session needs. Each CreateSession call
 * constructs a new session with its own empty input lists, so data added to one build never shows
 * up in another, while all sessions share the same GTFS stores and providers.
 */
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.MQTT.Interfaces;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Prireto.Evnolia.Services.API.Services.Utils;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.AppCode
{
    /// <summary>
    /// The dependencies are stored only to be passed on unchanged; the factory keeps no per-build
    /// state of its own.
    /// </summary>
    public class VehicleStatusInfoFactory : IVehicleStatusInfoFactory
    {
        private IAssetTypeProvider _assetTypeProvider;
        private IGtfsApiStore _gtfsApiStore;
        private IGtfsStaticStore _gtfsStaticStore;
        private IMqttClientSettingsProvider _mqttClientSettingsProvider;
        private IVehicleInfoSettingsProvider _vehicleInfoSettingsProvider;
        private IOperatorInfoSettingsProvider _operatorInfoSettingsProvider;
        private MonitorOnlineCheckResolver _monitorOnlineCheckResolver;
        private ILoggerFactory _loggerFactory;

        public VehicleStatusInfoFactory(IAssetTypeProvider assetTypeProvider,
                                        IGtfsApiStore gtfsApiStore,
                                        IGtfsStaticStore gtfsStaticStore,
                                        IMqttClientSettingsProvider mqttClientSettingsProvider,
                                        IVehicleInfoSettingsProvider vehicleInfoSettingsProvider,
                                        IOperatorInfoSettingsProvider operatorInfoSettingsProvider,
                                        MonitorOnlineCheckResolver monitorOnlineCheckResolver,
                                        ILoggerFactory loggerFactory)
        {
            _assetTypeProvider = assetTypeProvider;
            _gtfsApiStore = gtfsApiStore;
            _gtfsStaticStore = gtfsStaticStore;
            _mqttClientSettingsProvider = mqttClientSettingsProvider;
            _vehicleInfoSettingsProvider = vehicleInfoSettingsProvider;
            _operatorInfoSettingsProvider = operatorInfoSettingsProvider;
            _monitorOnlineCheckResolver = monitorOnlineCheckResolver;
            _loggerFactory = loggerFactory;
        }

        /// <summary>
        /// The session reads the settings providers in its constructor, so settings are fetched at
        /// each CreateSession call, not when the factory is created.
        /// </summary>
        public IVehicleStatusInfoBuildSession CreateSession()
        {
            return new VehicleStatusInfoBuildSession(_assetTypeProvider,
                                                     _gtfsApiStore,
                                                     _gtfsStaticStore,
                                                     _mqttClientSettingsProvider,
                                                     _vehicleInfoSettingsProvider,
                                                     _operatorInfoSettingsProvider,
                                                     _monitorOnlineCheckResolver,
                                                     _loggerFactory);
        }
    }
}
