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
        var MaintenanceDashboardSettingsSection = GetSectionConcrete("MaintenanceDashboardSettings");
        var MaintenanceDashboardSettings = new MaintenanceDashboardSettings
        {
            SSHInterval = MaintenanceDashboardSettingsSection.GetInteger("SSHInterval"),
            SaveCacheInterval= MaintenanceDashboardSettingsSection.GetInteger("SaveCacheInterval"),
            NDOVInterval= MaintenanceDashboardSettingsSection.GetInteger("NDOVInterval"),
            BuildDashboardInterval = MaintenanceDashboardSettingsSection.GetInteger("BuildDashboardInterval"),
            IsFilterDevice = MaintenanceDashboardSettingsSection.GetBoolean("IsFilterDevice"),
            ExecuteThreshold= MaintenanceDashboardSettingsSection.GetInteger("ExecuteThreshold"),
            SSHWaitingThreshold = MaintenanceDashboardSettingsSection.GetInteger("SSHWaitingThreshold"),
            RefetchConfigDataInterval= MaintenanceDashboardSettingsSection.GetInteger("RefetchConfigDataInterval"),
        };
        _maintenanceDashboardSettings = MaintenanceDashboardSettings;
    }

    protected override bool GetSettingsRetrieved()
    {
        return _maintenanceDashboardSettings != null;
    }
    #endregion
}
