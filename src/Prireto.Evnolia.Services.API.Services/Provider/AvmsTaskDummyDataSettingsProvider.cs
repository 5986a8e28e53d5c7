/*
 * Reads the "AvmsTaskDummyData" configuration section into an AvmsTaskDummyDataSettings object and
 * returns it from Get. Get first calls the inherited RetrieveSettings and then depends on the
 * static field. RetrieveSettingsConcrete fills that field, and GetSettingsRetrieved reports
 * whether it is set. Because the field is static, all instances of this provider in the process
 * share one settings object.
 */
using Prireto.Common.Core.Configuration;
using Prireto.Common.Core.Exceptions;
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.Provider;

public class AvmsTaskDummyDataSettingsProvider : SettingsProviderBase, IAvmsTaskDummyDataSettingsProvider
{
    #region fields
    /// <summary>
    /// Static, so it is shared by every instance of the provider, and no shown code clears it once
    /// it is assigned.
    /// </summary>
    private static AvmsTaskDummyDataSettings? _avmsTaskDummyDataSettings;

    private readonly ILogger<AvmsTaskDummyDataSettingsProvider> _logger;
    #endregion
    #region constructors
    public AvmsTaskDummyDataSettingsProvider(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<AvmsTaskDummyDataSettingsProvider>();
    }
    #endregion

    #region IAvmsTaskDummyDataSettingsProvider implementation
    public AvmsTaskDummyDataSettings Get()
    {
        RetrieveSettings();

        // If the field is still null after RetrieveSettings, no settings object was built, so
        // callers get a CoreConfigurationException and never a null.
        if (_avmsTaskDummyDataSettings == null)
        {
            _logger.LogError("AvmsTaskDummyDataSettingsProvider not provided in appsettings.json");
            throw new CoreConfigurationException("AvmsTaskDummyDataSettingsProvider not provided in appsettings.json");
        }

        return _avmsTaskDummyDataSettings;
    }
    #endregion
    #region methods
    protected override void RetrieveSettingsConcrete()
    {
        var avmsTaskDummyDataSection = GetSectionConcrete("AvmsTaskDummyData");
        // VehicleList is bound with the configuration binder, which gives null when the
        // VehicleList section is absent; no fallback is applied here.
        var avmsTaskDummyDataSettings = new AvmsTaskDummyDataSettings
        {
            TotalDummyData = avmsTaskDummyDataSection.GetInteger("TotalDummyData"),
            WaitingSecond = avmsTaskDummyDataSection.GetInteger("WaitingSecond"),
            VehicleList = avmsTaskDummyDataSection.GetSection("VehicleList").Get<List<AvmsTaskDummyDataVehicle>>(),
        };
        // The field is assigned only after the initializer has finished, so a read that throws
        // leaves the field null.
        _avmsTaskDummyDataSettings = avmsTaskDummyDataSettings;
    }
    /// <summary>
    /// Non-null counts as retrieved; no shown code checks the contents of the object.
    /// </summary>
    protected override bool GetSettingsRetrieved()
    {
        return _avmsTaskDummyDataSettings != null;
    }
    #endregion
}
