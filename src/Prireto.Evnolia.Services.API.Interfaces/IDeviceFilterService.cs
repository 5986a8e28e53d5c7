/*
 * Contract for asynchronously loading the list of device filter settings.
 */
using Prireto.Evnolia.Services.API.Domain;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IDeviceFilterService
{
    Task<List<DeviceFilterSetting>> GetListAsync();
}
