/*
 * Produces R5AutoRemoteUpdateSettings by taking the common auto remote update values that the base
 * provider reads for the "R5AutoRemoteUpdateSettings" section. It then adds the R5-only
 * OnlySleepVehicle flag from the same section. Unlike the other providers, Get rebuilds the object
 * on every call and does not reuse the stored one.
 */
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.Provider;
public class R5AutoRemoteUpdateSettingsProvider : AutoRemoteUpdateBaseSettingsProvider, IR5AutoRemoteUpdateSettingsProvider
{
    #region fields
    /// <summary>
    /// Static and overwritten on every Get call, so it holds whichever object was built last.
    /// </summary>
    private static R5AutoRemoteUpdateSettings? _r5AutoRemoteUpdateSettings;

    private readonly ILogger<R5AutoRemoteUpdateSettings> _logger;
    #endregion
    #region constructors
    public R5AutoRemoteUpdateSettingsProvider(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<R5AutoRemoteUpdateSettings>();
    }
    #endregion

    #region public methods
    /// <summary>
    /// Declared with `new`, so it hides the base Get. A call through a reference typed as the base
    /// class runs the base member, not this one.
    /// </summary>
    public new R5AutoRemoteUpdateSettings Get()
    {
        // The base Get receives the section name and returns the shared settings that seed the R5
        // object.
        var baseSettings = Get("R5AutoRemoteUpdateSettings");
        var autoRemoteUpdateSection = GetSectionConcrete("R5AutoRemoteUpdateSettings");
        // The R5 object is built from the base settings through its constructor, and
        // OnlySleepVehicle is then read from the same section.
        _r5AutoRemoteUpdateSettings = new R5AutoRemoteUpdateSettings(baseSettings)
        {
            OnlySleepVehicle = autoRemoteUpdateSection.GetBoolean("OnlySleepVehicle"),
        };

        return _r5AutoRemoteUpdateSettings;
    }
    #endregion methods
}
