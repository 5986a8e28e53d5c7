/*
 * Contract for asynchronously loading NDOV status for all vehicles, wrapped in Response.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.Services.API.Domain;

namespace Prireto.Evnolia.Services.API.Interfaces.Vehicle;

public interface IVehicleNdovStatusServices
{
    Task<Response<IList<VehicleNdovStatus>>> LoadAllAsync();
}
