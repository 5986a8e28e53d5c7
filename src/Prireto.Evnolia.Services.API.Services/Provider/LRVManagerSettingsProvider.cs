/*
 * Loads the "LRVManagerSettings" section, which holds a background interval, a base URL and a
 * username and password, into a static LRVManagerSettings object. Get runs the inherited
 * RetrieveSettings first and throws a CoreConfigurationException if the field is still null
 * afterwards. GetSettingsRetrieved returns whether the field has been set.
 */
using Prireto.Common.Core.Configuration;
using Prireto.Common.Core.Exceptions;
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.Provider;

public class LRVManagerSettingsProvider : SettingsProviderBase, ILRVManagerSettingsProvider
{
    #region fields
    /// <summary>
    /// Static, so every instance of this provider shares and returns the same settings object.
    /// </summary>
    private static LRVManagerSettings? _lrvManagerSettings;

    private readonly ILogger<LRVManagerSettingsProvider> _logger;
    #endregion
    #region constructors
    public LRVManagerSettingsProvider(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<LRVManagerSettingsProvider>();
    }
    #endregion

    #region ILRVManagerSettingsProvider implementation
    public LRVManagerSettings Get()
    {
        RetrieveSettings();

        // Guards against an unfilled field after retrieval, so callers never receive null.
        if (_lrvManagerSettings == null)
        {
            _logger.LogError("LRVManagerSettingsProvider not provided in appsettings.json");
            throw new CoreConfigurationException("LRVManagerSettingsProvider not provided in appsettings.json");
        }

        return _lrvManagerSettings;
    }

    #endregion
    #region methods
    protected override void RetrieveSettingsConcrete()
    {
        var lrvManagerSection = GetSectionConcrete("LRVManagerSettings");

        // The credentials are read as plain strings from the same section as the URL and the
        // interval.
        var lrvManagerSettings = new LRVManagerSettings
        {
            BackgroundInterval = lrvManagerSection.GetInteger("BackgroundInterval"),
            BaseUrl = lrvManagerSection.GetString("BaseUrl"),
            Username = lrvManagerSection.GetString("Username"),
            Password = lrvManagerSection.GetString("Password")
        };


        // Assigned after construction completes, so a throwing read leaves the field unset.
        _lrvManagerSettings = lrvManagerSettings;
    }

    /// <summary>
    /// Non-null is the only test used for "retrieved".
    /// </summary>
    protected override bool GetSettingsRetrieved()
    {
        return _lrvManagerSettings != null;
    }
    #endregion
}
