/*
 * Contract for running a command string against a VehicleIp, in a normal and a quiet variant, each
 * returning a NetworkCommandResponse in Response.
 */
using Prireto.Common.Core;
using Prireto.Common.Network.Domain;
using Prireto.Evnolia.Services.API.Domain;

namespace Prireto.Evnolia.Services.API.Interfaces.Vehicle;

public interface IUiccSshCommandService
{
    Task<Response<NetworkCommandResponse>> ExecuteAsync(VehicleIp vehicle, string command);
    Task<Response<NetworkCommandResponse>> ExecuteQuietAsync(VehicleIp vehicle, string command);
}
