/*
 * Contract for system configurations: listing them as a list or a table, fetching by vehicle id
 * for registered or unregistered vehicles, and building config id dropdown items. All calls are
 * async and wrapped in Response.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface ISystemConfigurationServices
{
    Task<Response<IList<SystemConfiguration>>> LoadSystemConfigurationsAsync();
    Task<Response<SystemConfigurationTable>> LoadSystemConfigurationsTableAsync();
    Task<Response<SystemConfiguration>> GetSystemConfigurationByVehicleIdAsync(string vehicleId);
    Task<Response<SystemConfiguration>> GetSystemConfigurationByUnregisteredVehicleIdAsync(string vehicleId);
    Task<Response<IList<DropdownResponse>>> LoadConfigIdDropdownItemsAsync();
}
