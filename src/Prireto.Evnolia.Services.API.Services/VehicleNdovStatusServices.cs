/*
 * Builds a connectivity status for each vehicle by combining the vehicle record's VCG online and
 * offline timestamps with NDOV state fetched per vehicle. LoadAllAsync loads the vehicles and
 * queries NDOV for them in parallel. Each timestamp becomes a state code through GetState and a
 * non-negative duration through GetReadableInterval. Both helpers only read the MQTT online
 * threshold captured in the constructor.
 */
using Prireto.Common.Core;
using Prireto.Common.Core.Extensions;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Extensions;
using Prireto.Integration.MQTT.Interfaces;
using Prireto.Integration.NDOV.Services.API.Interface;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;

namespace Prireto.Evnolia.Services.API.Services;

public class VehicleNdovStatusServices : IVehicleNdovStatusServices
{
    private IVehicleServices _vehicleServices;
    private INdovStateApiServices _ndovStateApiServices;
    private readonly MqttClientSettings _mqttClientSettings;
    private const string DutchTimezoneKey = "Europe/Amsterdam";

    public VehicleNdovStatusServices(IVehicleServices vehicleServices, INdovStateApiServices ndovStateApiServices,
        IMqttClientSettingsProvider mqttClientSettingsProvider)
    {
        _vehicleServices = vehicleServices;
        _ndovStateApiServices = ndovStateApiServices;
        _mqttClientSettings = mqttClientSettingsProvider.Get();
    }

    /// <summary>
    /// Fails only when the vehicle list cannot be loaded. A vehicle whose NDOV lookup fails is left
    /// out of the list instead. Items are added by parallel workers, so the returned order need not
    /// follow the loaded order.
    /// </summary>
    public async Task<Response<IList<VehicleNdovStatus>>> LoadAllAsync()
    {
        List<VehicleNdovStatus> result = [];

        Response<IList<Domain.Asset.Vehicle>> loadVehicleResponse = await _vehicleServices.LoadVehiclesAsync(true);
        if (!loadVehicleResponse.IsSuccess)
        {
            return Response<IList<VehicleNdovStatus>>.Error(loadVehicleResponse.Message, nameof(LoadAllAsync));
        }

        // At most 100 vehicles are processed at once. Parallel.ForEach blocks until every
        // iteration ends, so result is complete before Success is built.
        ParallelOptions options = new ParallelOptions { MaxDegreeOfParallelism = 100 };
        Parallel.ForEach(loadVehicleResponse.Value, options, vehicle =>
        {
            // NDOV State
            var ndovStateResponse = _ndovStateApiServices.GetFullNdovStateByVehicleNo(vehicle.VehicleNo);
            if (!ndovStateResponse.IsSuccess)
            {
                return;
            }

            // NDOV times go through ToUtc with the Amsterdam zone key so GetState can compare them
            // with DateTime.UtcNow. VCG times are used as stored.
            var lastOnlineUtc = ndovStateResponse.Value.LastOnline.ToUtc(DutchTimezoneKey);
            var lastOfflineUtc = ndovStateResponse.Value.LastOffline.ToUtc(DutchTimezoneKey);

            var vehicleNdovStatus = new VehicleNdovStatus
            {
                VehicleNo = vehicle.VehicleNo,
                NdovState = GetState(lastOnlineUtc),
                Vcg1State = GetState(vehicle.LastVcg1Online),
                Vcg2State = GetState(vehicle.LastVcg2Online),
                LastNdovOnline = lastOnlineUtc.ToSimpleIsoString(),
                LastNdovOffline = lastOfflineUtc.ToSimpleIsoString(),
                LastVcg1Online = vehicle.LastVcg1Online.ToSimpleIsoString(),
                LastVcg1Offline = vehicle.LastVcg1Offline.ToSimpleIsoString(),
                LastVcg2Online = vehicle.LastVcg2Online.ToSimpleIsoString(),
                LastVcg2Offline = vehicle.LastVcg2Offline.ToSimpleIsoString(),
                NdovOfflineInterval = GetReadableInterval(lastOnlineUtc, lastOfflineUtc),
                Vcg1OfflineInterval = GetReadableInterval(vehicle.LastVcg1Online, vehicle.LastVcg1Offline),
                Vcg2OfflineInterval = GetReadableInterval(vehicle.LastVcg2Online, vehicle.LastVcg2Offline)
            };

            // List<T> does not support concurrent Add, so workers take turns by locking the list
            // itself.
            lock (result)
            {
                result.Add(vehicleNdovStatus);
            }
        });

        return Response<IList<VehicleNdovStatus>>.Success(result);
    }

    /// <summary>
    /// Returns 60 while now is at most OnlineIndicatorSecond past lastOnline, otherwise 0. Example:
    /// with a setting of 30 and lastOnline 12:00:00 UTC, a call at 12:00:20 gives 60 and one at
    /// 12:00:31 gives 0.
    /// </summary>
    private int GetState(DateTime lastOnline)
    {
        var dateNow = DateTime.UtcNow;
        return dateNow <= lastOnline.AddSeconds(_mqttClientSettings.OnlineIndicatorSecond) ? 60 : 0;
    }

    private int GetState(DateTime? lastOnline)
    {
        return lastOnline.HasValue ? GetState(lastOnline.Value) : 0;
    }

    /// <summary>
    /// The lifted comparison is false when either value is null, so a missing start or end gives
    /// zero, as does an end before the start. Online 10:00 and offline 10:05 gives 5 minutes.
    /// </summary>
    private static TimeSpan GetInterval(DateTime? startTime, DateTime? endTime)
    {
        if (endTime >= startTime)
        {
            return endTime.Value - startTime.Value;
        }

        return TimeSpan.Zero;
    }

    private static string GetReadableInterval(DateTime? startTime, DateTime? endTime)
    {
        var interval = GetInterval(startTime, endTime);
        return interval.ToReadableString();
    }
}
