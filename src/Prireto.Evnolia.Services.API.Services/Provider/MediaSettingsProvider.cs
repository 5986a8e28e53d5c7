/*
 * Reads the "MediaSettings" section, which holds a file size limit, upload, expose and base URL
 * paths and a list of allowed MIME types, into a static MediaSettings object. Get calls the
 * inherited RetrieveSettings, then returns that object or throws a CoreConfigurationException when
 * it is null. GetSettingsRetrieved reports whether the field is filled.
 */
using Prireto.Common.Core.Configuration;
using Prireto.Common.Core.Exceptions;
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.Provider;

public class MediaSettingsProvider : SettingsProviderBase, IMediaSettingsProvider
{
    #region fields

    /// <summary>
    /// Static, so it is shared by every instance of the provider in the process.
    /// </summary>
    private static MediaSettings? _mediaSettings;

    private readonly ILogger<MediaSettingsProvider> _logger;

    #endregion

    #region constructors

    public MediaSettingsProvider(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<MediaSettingsProvider>();
    }

    #endregion

    #region IMediaSettingsProvider implementation

    public MediaSettings Get()
    {
        RetrieveSettings();

        // Null after retrieval means the section produced no settings, so the call throws instead
        // of returning null.
        if (_mediaSettings == null)
        {
            _logger.LogError("MediaSettingsProvider not provided in appsettings.json");
            throw new CoreConfigurationException("MediaSettingsProvider not provided in appsettings.json");
        }

        return _mediaSettings;
    }

    #endregion

    #region methods

    protected override void RetrieveSettingsConcrete()
    {
        var mediaSection = GetSectionConcrete("MediaSettings");
        // The binder returns null for an absent or empty AllowedFileMimeTypes section. The `?? []`
        // turns that into an empty list, so callers can enumerate the list without a null check.
        var mediaSettings = new MediaSettings
        {
            MaxFileSizeMB = mediaSection.GetInteger("MaxFileSizeMB"),
            UploadPath = mediaSection.GetString("UploadPath"),
            ExposePath = mediaSection.GetString("ExposePath"),
            FileBaseUrl = mediaSection.GetString("FileBaseUrl"),
            AllowedFileMimeTypes = mediaSection.GetSection("AllowedFileMimeTypes").Get<List<string>>() ?? []
        };
        // Assigned after the object is fully built, so a throwing read leaves the field null.
        _mediaSettings = mediaSettings;
    }

    /// <summary>
    /// Retrieval counts as done once the field is non-null.
    /// </summary>
    protected override bool GetSettingsRetrieved()
    {
        return _mediaSettings != null;
    }

    #endregion
}
