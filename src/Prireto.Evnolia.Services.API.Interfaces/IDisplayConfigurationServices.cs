/*
 * Contract for display configurations: generating them and reading them grouped, for onboarded
 * vehicles, per system configuration and vehicle, or per vehicle as a string-keyed map or a
 * Response-wrapped list. It also covers saving and deleting in bulk, with deletion returning a
 * list of ints.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IDisplayConfigurationServices
{
    Task GenerateDisplayConfigurationAsync();
    List<DisplayConfigurationGroup> GetAllGrouped();
    Task<List<DisplayConfiguration>> GetAllOnboardedVehicleAsync();
    Task<List<DisplayConfiguration>> GetMonitorBySystemConfigurationAsync(int configId, string vehicleId);
    IDictionary<string, DisplayConfiguration> GetMonitorsByVehicleId(string vehicleId);
    Task<Response<List<DisplayConfiguration>>> GetByVehicleIdAsync(string vehicleId);
    Task<List<DisplayConfiguration>> SaveMultipleAsync(List<DisplayConfiguration> displayConfigurations);
    Task<List<int>> DeleteByVehicleIdAsync(string vehicleId);
}
