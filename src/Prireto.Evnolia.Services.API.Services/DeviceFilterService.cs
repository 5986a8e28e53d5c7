/*
 * Loads device filter settings from a JSON file under Resources in the working directory. It
 * returns an empty list when the file is missing or its content deserializes to null.
 */
using Prireto.Common.Core.Utils;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Interfaces;

namespace Prireto.Evnolia.Services.API.Services;

public class DeviceFilterService : IDeviceFilterService
{
    private readonly string _filePath;
    
    public DeviceFilterService()
    {
        // The path is fixed at construction, so a later change of working directory does not move
        // it.
        _filePath = Path.Combine(Directory.GetCurrentDirectory(), "Resources", "DeviceFilterSettings.json");
    }
    
    public async Task<List<DeviceFilterSetting>> GetListAsync()
    {
        if (!File.Exists(_filePath))
        {
            return new List<DeviceFilterSetting>();
        }

        var json = await File.ReadAllTextAsync(_filePath);
        return MTJsonConvert.DeserializeObject<List<DeviceFilterSetting>>(json) ?? new List<DeviceFilterSetting>();
    }
}
