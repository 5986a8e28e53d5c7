using Microsoft.Extensions.Logging;
using Prireto.Common.Network.Interfaces;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.Tasks;
using Prireto.Integration.Fortigate.Domain;
using Prireto.Integration.MQTT.Interfaces;

namespace Prireto.Evnolia.Services.API.Services;

/// <summary>
/// Generates and pushes the AVMS payloads to the displays whose VPN tunnel is up, all at once: a display's device user
/// name is its tunnel's user, the tunnel's far address its IP. A display of an LRV gets the payloads of the train the LRV
/// runs in; a vehicle is on route while the GTFS feed has it active.
/// </summary>
public class AvmsFeederServices : IAvmsFeederServices
{
    private readonly IAvmsGeneratorServices _avmsGeneratorServices;
    private readonly INetworkCommandFactory _networkCommandFactory;
    private readonly IMqttCommandRequestFactory _mqttCommandRequestFactory;
    private readonly IGtfsApiStore _gtfsApiStore;
    private readonly AvmsConfigSettings _avmsConfigSettings;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<AvmsFeederServices> _logger;

    public AvmsFeederServices(IAvmsGeneratorServices avmsGeneratorServices, INetworkCommandFactory networkCommandFactory,
        IMqttCommandRequestFactory mqttCommandRequestFactory, IGtfsApiStore gtfsApiStore,
        IAvmsConfigSettingsProvider avmsConfigSettingsProvider, ILoggerFactory loggerFactory)
    {
        _avmsGeneratorServices = avmsGeneratorServices;
        _networkCommandFactory = networkCommandFactory;
        _mqttCommandRequestFactory = mqttCommandRequestFactory;
        _gtfsApiStore = gtfsApiStore;
        _avmsConfigSettings = avmsConfigSettingsProvider.Get();
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<AvmsFeederServices>();
    }

    /// <summary>The displays come from the display configurations rather than from the settings' AvmsTaskDataList.</summary>
    public bool IsDynamicFeederConfig() => _avmsConfigSettings.IsDynamicFeedAvmsList;

    /// <summary>
    /// lrvList maps a display's vehicle label to its train label; null means no mapping.
    /// </summary>
    public async Task PushAsync(IList<AvmsDeviceTaskData> avmsTaskDataList, IList<VPNConnection> connections,
        IDictionary<string, string>? lrvList, CancellationToken cancellationToken)
    {
        // Only tunnels whose ProxyStatus is exactly "up" are used. If several share a user
        // (ignoring case), the first one's address is kept, so ToDictionary never sees a duplicate
        // key.
        var addresses = connections.Where(x => x.ProxyStatus == "up")
            .DistinctBy(x => x.NormalizedUser, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.NormalizedUser, x => x.ProxyDestSubNet, StringComparer.OrdinalIgnoreCase);

        // Displays without an up tunnel are skipped without a log entry. Cancellation stops new
        // displays from starting.
        await Parallel.ForEachAsync(avmsTaskDataList.Where(x => addresses.ContainsKey(x.TargetDeviceUserName)), cancellationToken, async (taskData, _) =>
        {
            // The caller's task data is updated in place, so afterwards it holds the resolved IP
            // and the train label.
            taskData.TargetDeviceIp = addresses[taskData.TargetDeviceUserName];
            if (lrvList != null && lrvList.TryGetValue(taskData.VehicleLabel, out var train))
            {
                taskData.VehicleLabel = train;
            }

            // The on-route lookup uses the label after any LRV-to-train replacement.
            taskData.IsVehicleOnRoute = _gtfsApiStore.ActiveVehiclePositions.ContainsKey(taskData.VehicleLabel);
            var task = new GenerateAvmsDataAndPushToDeviceTask(_avmsGeneratorServices, _networkCommandFactory, _mqttCommandRequestFactory, taskData, _loggerFactory);
            // A failed push is only logged and does not stop the other displays.
            if (!await task.ExecuteAsync(_avmsConfigSettings.TimeoutSeconds))
            {
                _logger.LogWarning("AVMS payload not pushed to [{device}] of [{vehicleLabel}]", taskData.TargetDeviceUserName, taskData.VehicleLabel);
            }
        });
    }
}
