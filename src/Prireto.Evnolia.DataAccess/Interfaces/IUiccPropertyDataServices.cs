/*
 * Upserts UICC properties from a batch of changes and lists those of one vehicle, each result
 * wrapped in a Response.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Dashboard.Vehicle;

namespace Prireto.Evnolia.DataAccess.Interfaces;

public interface IUiccPropertyDataServices
{
    Task<Response<bool>> UpsertAsync(IList<VehicleUiccUpsert> upserts);
    Task<Response<IList<UiccPropertyDto>>> GetByVehicleIdAsync(string vehicleId);
}
