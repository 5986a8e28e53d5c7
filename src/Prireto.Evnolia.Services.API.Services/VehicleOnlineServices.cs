/*
 * Returns the latest vehicle heartbeat records by passing the request straight to the injected
 * MQTT data-access service and handing back its list.
 */
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Prireto.Integration.MQTT.Domain;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Prireto.Evnolia.Services.API.Services
{
    public class VehicleOnlineServices : IVehicleOnlineServices
    {
        private IMqttDataAccessServices _mqttDataAccessServices;

        public VehicleOnlineServices(IMqttDataAccessServices mqttDataAccessServices)
        {
            _mqttDataAccessServices = mqttDataAccessServices;
        }
        public async Task<IList<MTMqttHeartbeat>> LoadLatestHeartbeatsAsync()
        {
            // Nothing is filtered or reordered here, so an empty or null result from the
            // data-access layer reaches the caller as is.
            IList<MTMqttHeartbeat> heartbeats = await _mqttDataAccessServices.LoadLatestHeartbeatsAsync();
                return heartbeats;
        }
    }
}
