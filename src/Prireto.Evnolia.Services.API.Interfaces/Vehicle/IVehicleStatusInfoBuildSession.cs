/*
 * Contract for assembling vehicle status records from several sources. Callers add lists of
 * OdooVehicle, MKActiveConnection, VPNConnection, heartbeats and OpenWispDevice, the last
 * optionally marked stale with a last-checked time. GetResult then yields the combined
 * VehicleStatusInformation list.
 */
using Prireto.Integration.Fortigate.Domain;
using Prireto.Integration.Mikrotik.Domain;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.OpenWisp.Services.Domain;
using Prireto.Evnolia.Services.API.Domain;
using OdooVehicle = Prireto.Integration.Odoo.API.Domain.Vehicle.Vehicle;

namespace Prireto.Evnolia.Services.API.Interfaces.Vehicle;

public interface IVehicleStatusInfoBuildSession
{
    void Add(IList<OdooVehicle> items);
    void Add(IList<MKActiveConnection> items);
    void Add(IList<VPNConnection> items);
    void Add(IList<MTMqttHeartbeat> items);
    void Add(IList<OpenWispDevice> items, bool isStale = false, DateTime? lastCheckedUtc = null);
    IList<VehicleStatusInformation> GetResult();
}
