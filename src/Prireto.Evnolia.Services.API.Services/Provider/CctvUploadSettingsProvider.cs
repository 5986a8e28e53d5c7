/*
 * Builds a CctvUploadSettings object from the "CctvUploadSettings" configuration section and
 * returns it through Get. Get calls the inherited RetrieveSettings, then returns the static field
 * or throws if it is still empty. RetrieveSettingsConcrete reads one directory for the source and
 * three target directories, plus the retry, expiry, interval and cache values.
 * GetSettingsRetrieved reports whether the shared field has been filled.
 */
using Prireto.Common.Core.Configuration;
using Prireto.Common.Core.Exceptions;
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.Provider;

public class CctvUploadSettingsProvider : SettingsProviderBase, ICctvUploadSettingsProvider
{
    #region fields
    /// <summary>
    /// Static, so one settings object serves all provider instances in the process.
    /// </summary>
    private static CctvUploadSettings? _cctvUploadSettings;

    private readonly ILogger<CctvUploadSettingsProvider> _logger;
    #endregion
    #region constructors
    public CctvUploadSettingsProvider(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<CctvUploadSettingsProvider>();
    }
    #endregion

    #region ICctvUploadSettingsProvider implementation
    public CctvUploadSettings Get()
    {
        RetrieveSettings();

        // Null here means the settings could not be produced, so the call fails loudly rather than
        // handing back null.
        if (_cctvUploadSettings == null)
        {
            _logger.LogError("CctvUploadSettings not provided in appsettings.json");
            throw new CoreConfigurationException("CctvUploadSettings not provided in appsettings.json");
        }

        return _cctvUploadSettings;
    }

    #endregion
    #region methods
    protected override void RetrieveSettingsConcrete()
    {
        var cctvUploadSection = GetSectionConcrete("CctvUploadSettings");
        // The only sign of units is in the key names: RepeatCheckFailedJobIntervalMin and
        // CacheTTLMinutes in minutes, ExpiredHours in hours. The values themselves are plain
        // integers.
        var cctvUploadSettings = new CctvUploadSettings
        {
            RepeatCheckFailedJobIntervalMin = cctvUploadSection.GetInteger("RepeatCheckFailedJobIntervalMin"),
            SourceDirectory = cctvUploadSection.GetString("SourceDirectory"),
            TargetSnapshotsDirectory = cctvUploadSection.GetString("TargetSnapshotsDirectory"),
            TargetScreenshotsDirectory = cctvUploadSection.GetString("TargetScreenshotsDirectory"),
            TargetRecordingsDirectory = cctvUploadSection.GetString("TargetRecordingsDirectory"),
            MaxRetriedRequest = cctvUploadSection.GetInteger("MaxRetriedRequest"),
            ExpiredHours = cctvUploadSection.GetInteger("ExpiredHours"),
            CacheTTLMinutes = cctvUploadSection.GetInteger("CacheTTLMinutes")
        };
        // Stored only once the whole object exists, so if any GetInteger or GetString call throws,
        // the field stays null.
        _cctvUploadSettings = cctvUploadSettings;
    }

    /// <summary>
    /// Reports completion only by whether the static field is non-null.
    /// </summary>
    protected override bool GetSettingsRetrieved()
    {
        return _cctvUploadSettings != null;
    }
    #endregion
}
