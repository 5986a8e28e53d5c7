/*
 * Contract for batch operations over VehicleIp lists: NTP updates, automatic R5 and R1 remote
 * updates, R5 and R1 state checks, and starting and stopping remote wakeup, each reporting
 * Response<bool>. It also covers running one command on a vehicle and an async R1 modem state
 * check.
 */
using Prireto.Common.Core;
using Prireto.Common.Network.Domain;
using Prireto.Evnolia.Services.API.Domain;

namespace Prireto.Evnolia.Services.API.Interfaces.Vehicle;

public interface IVehicleDeviceServices
{
    Response<bool> UpdateNtpVehicles(IList<VehicleIp> vehicles);
    Response<bool> AutomaticMnpxR5RemoteUpdateVehicles(IList<VehicleIp> vehicles);
    Response<bool> CheckR5StateVehicles(IList<VehicleIp> vehicles);
    Response<bool> CheckR1StateVehicles(IList<VehicleIp> vehicles);
    Response<bool> AutomaticMnpxR1RemoteUpdateVehicles(IList<VehicleIp> vehicles);
    Response<bool> RunRemoteWakeupVehicles(IList<VehicleIp> vehicles);
    Response<bool> StopRemoteWakeupVehicles(IList<VehicleIp> vehicles);
    Task<Response<NetworkCommandResponse>> ExecuteRemoteCommandAsync(VehicleIp vehicle, string command);
    Task DoCheckR1ModemStateAsync(VehicleIp vehicle);
}
