/*
 * Reads the fixed AvmsConfigSettings configuration section into an AvmsConfigSettings object held
 * in a static field, so every provider instance shares the last settings built. Get calls the base
 * RetrieveSettings and returns that shared object, or logs and throws CoreConfigurationException
 * if it is still null. GetSettingsRetrieved reports whether the field has been set.
 */
using Prireto.Common.Core.Configuration;
using Prireto.Common.Core.Exceptions;
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.Provider;

public class AvmsConfigSettingsProvider : SettingsProviderBase, IAvmsConfigSettingsProvider
{
    /// <summary>
    /// Static, so a value built through any instance is seen by all instances.
    /// </summary>
    private static AvmsConfigSettings _avmsConfigSettings;
    private readonly ILogger<AvmsConfigSettingsProvider> _logger; 
    public AvmsConfigSettingsProvider(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<AvmsConfigSettingsProvider>();
    }

    /**
     * Returns the AvmsConfigSettings or throws an exception if the settings are not found in the appsettings.
     */
    public AvmsConfigSettings Get()
    {
        RetrieveSettings();
        if (_avmsConfigSettings == null)
        {
            _logger.LogError("AvmsConfigSettings not provided in appsettings.json");
            throw new CoreConfigurationException("AvmsConfigSettings not provided in appsettings.json");
        }

        return _avmsConfigSettings;
    }

    protected override void RetrieveSettingsConcrete()
    {
        IConfigurationSection section = GetSectionConcrete("AvmsConfigSettings");
        // This is read before the object is built so that a zero value can be skipped below.
        var stopsPerDisplay = section.GetInteger("StopsPerDisplay");
        
        AvmsConfigSettings avmsConfigSettings = new AvmsConfigSettings
        {
            TimeoutSeconds = section.GetInteger("TimeoutSeconds"),
            WritePayloadToFile = section.GetBoolean("WritePayloadToFile", false),
            PayloadDirectory = section.GetString("PayloadDirectory"),
            UseGtfsAsSource = section.GetBoolean("UseGtfsAsSource", false),
            IsDynamicFeedAvmsList = section.GetBoolean("IsDynamicFeedAvmsList", false)
        };

        // Only a nonzero value overrides the property: 4 sets StopsPerDisplay to 4, while 0 leaves
        // the initial value that AvmsConfigSettings gives it.
        if (stopsPerDisplay != 0)
        {
            avmsConfigSettings.StopsPerDisplay = stopsPerDisplay;
        }

        _avmsConfigSettings = avmsConfigSettings;
    }

    protected override bool GetSettingsRetrieved()
    {
        return _avmsConfigSettings != null;
    }
}
