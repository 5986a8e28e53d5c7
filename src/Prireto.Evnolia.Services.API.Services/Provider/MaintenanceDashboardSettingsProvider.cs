/*
 * Reads the "MaintenanceDashboardSettings" section into a static MaintenanceDashboardSettings
 * object. That object holds seven integer intervals and thresholds and one boolean device filter
 * flag. Get calls the inherited RetrieveSettings and then returns the field or throws a
 * CoreConfigurationException when it is null. RetrieveSettingsConcrete does the reading, and
 * GetSettingsRetrieved reports whether the field is populated.
 */
using Prireto.Common.Core.Configuration;
using Prireto.Common.Core.Exceptions;
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.Provider;
public class MaintenanceDashboardSettingsProvider : SettingsProviderBase, IMaintenanceDashboardSettingsProvider
{
    #region fields
    /// <summary>
    /// Static, so all instances of the provider share one settings object for the life of the
    /// process.
    /// </summary>
    private static MaintenanceDashboardSettings? _maintenanceDashboardSettings;

    private readonly ILogger<MaintenanceDashboardSettingsProvider> _logger;
    #endregion
    #region constructors
    public MaintenanceDashboardSettingsProvider(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<MaintenanceDashboardSettingsProvider>();
    }
    #endregion

    #region IMaintenanceDashboardSettingsProvider implementation
    public MaintenanceDashboardSettings Get()
    {
        RetrieveSettings();

        // Turns a missing settings object into a logged CoreConfigurationException instead of a
        // null result.
        if (_maintenanceDashboardSettings == null)
        {
            _logger.LogError("MaintenanceDashboardSettings not provided in appsettings.json");
            throw new CoreConfigurationException("MaintenanceDashboardSettings not provided in appsettings.json");
        }

        return _maintenanceDashboardSettings;
    }

    #endregion
    #region Methods
    protected override void RetrieveSettingsConcrete()
    {
        var maintenanceDashboardSettingsSection = GetSectionConcrete("MaintenanceDashboardSettings");
        // Seven values are integers: the SSH, SaveCache, NDOV, BuildDashboard and
        // RefetchConfigData intervals and the two thresholds. IsFilterDevice is the only boolean.
        // The code states no unit for the intervals.
        var maintenanceDashboardSettings = new MaintenanceDashboardSettings
        {
            SSHInterval = maintenanceDashboardSettingsSection.GetInteger("SSHInterval"),
            SaveCacheInterval= maintenanceDashboardSettingsSection.GetInteger("SaveCacheInterval"),
            NDOVInterval= maintenanceDashboardSettingsSection.GetInteger("NDOVInterval"),
            BuildDashboardInterval = maintenanceDashboardSettingsSection.GetInteger("BuildDashboardInterval"),
            IsFilterDevice = maintenanceDashboardSettingsSection.GetBoolean("IsFilterDevice"),
            ExecuteThreshold= maintenanceDashboardSettingsSection.GetInteger("ExecuteThreshold"),
            SSHWaitingThreshold = maintenanceDashboardSettingsSection.GetInteger("SSHWaitingThreshold"),
            RefetchConfigDataInterval= maintenanceDashboardSettingsSection.GetInteger("RefetchConfigDataInterval"),
        };
        // The field is set only after every key has been read, so a failure partway through leaves
        // it null.
        _maintenanceDashboardSettings = maintenanceDashboardSettings;
    }

    /// <summary>
    /// A non-null field means retrieval has happened.
    /// </summary>
    protected override bool GetSettingsRetrieved()
    {
        return _maintenanceDashboardSettings != null;
    }
    #endregion
}
