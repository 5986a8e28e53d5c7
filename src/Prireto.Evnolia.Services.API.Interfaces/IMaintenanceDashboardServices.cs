/*
 * Contract for the maintenance dashboard: updating it from an MQTT message that may be null,
 * generating its data, and separate Run tasks for SSH, WiFi, gateway, cache, NDOV and property
 * builds. The property build's id defaults to empty.
 */
using Prireto.Common.Core;
using Prireto.Integration.MQTT.Domain;
using Prireto.Evnolia.Services.API.Domain.Maintenance;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IMaintenanceDashboardServices
{
    Task UpdateDashboardAsync(MTMqttMessage? jobData);
    Task<Response<IEnumerable<MaintenanceDashboard>>> GenerateDashboardDataAsync();
    Task RefetchConfigDataIntervalAsync();
    Task RunBuildDashboardAsync();
    Task RunCheckSSHAsync();
    Task RunCheckWiFiAsync();
    Task RunCheckGatewayAsync();
    Task RunSaveCacheAsync();
    Task RunUpdateNDOVAsync();
    Task<Response<bool>> RunBuildPropertiesAsync(string id = "");
}
