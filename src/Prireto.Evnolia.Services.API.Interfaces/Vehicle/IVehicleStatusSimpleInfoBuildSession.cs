/*
 * Declares a session that gathers vehicles, MQTT heartbeats, asset types, router online states,
 * VPN connections, OpenWisp devices, a system configuration table and a string dictionary through
 * overloads of Add, then yields the simple vehicle status list from GetResultAsync.
 */
using Prireto.Integration.Fortigate.Domain;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.OpenWisp.Services.Domain;
using Prireto.Integration.Router.Domain;
using Prireto.Evnolia.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Asset;
using AssetVehicle = Prireto.Evnolia.Services.API.Domain.Asset.Vehicle;

namespace Prireto.Evnolia.Services.API.Interfaces.Vehicle;

public interface IVehicleStatusSimpleInfoBuildSession
{
    void Add(IList<AssetVehicle> items);
    void Add(IList<MTMqttHeartbeat> items);
    void Add(IList<AssetType> items);
    void Add(IList<RouterOnlineStatus> items);
    void Add(IList<VPNConnection> items);
    /// <summary>
    /// Only OpenWisp devices carry whether their list is stale and when it was last checked, both
    /// optional.
    /// </summary>
    void Add(IList<OpenWispDevice> items, bool isStale = false, DateTime? lastCheckedUtc = null);
    void Add(SystemConfigurationTable table);
    void Add(IDictionary<string, string> items);
    Task<IList<VehicleStatusInformationSimple>> GetResultAsync();
}
