/*
 * Declares reading system configurations, each a product type with its quantity, as a list, as a
 * table, or filtered to one vehicle.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Domain.Asset;

namespace Prireto.Evnolia.DataAccess.Interfaces;

public interface ISystemConfigurationDataServices
{
    Task<Response<IList<SystemConfigurationDto>>> LoadSystemConfigurationsAsync();
    Task<Response<SystemConfigurationTable>> LoadSystemConfigurationsTableAsync();
    Task<Response<IList<SystemConfigurationDto>>> FilterSystemConfigurationsByVehicleIdAsync(string vehicleId);
}
