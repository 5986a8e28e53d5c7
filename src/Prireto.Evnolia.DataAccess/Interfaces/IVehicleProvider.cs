/*
 * Returns every vehicle as a read-only list, or one vehicle by id wrapped in a Response.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;

namespace Prireto.Evnolia.DataAccess.Interfaces;

/// <summary>The cached vehicles.</summary>
public interface IVehicleProvider
{
    Task<IReadOnlyList<VehicleDto>> GetVehiclesAsync();
    Task<Response<VehicleDto>> GetVehicleByIdAsync(string vehicleId);
}
