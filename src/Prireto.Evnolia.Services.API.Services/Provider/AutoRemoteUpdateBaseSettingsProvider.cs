/*
 * Builds an AutoRemoteUpdateBaseSettings object from the configuration section whose name the
 * caller passes to Get. Scalar values come from that section and nested values from its FileNames,
 * PrepareCommands and InstallCommands subsections. Get stores the name in a field and rebuilds the
 * settings by calling RetrieveSettingsConcrete directly. It then returns the result, or logs and
 * throws CoreConfigurationException when none was built.
 */
using Prireto.Common.Core.Configuration;
using Prireto.Common.Core.Exceptions;
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.Domain;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;


namespace Prireto.Evnolia.Services.API.Services.Provider;

public class AutoRemoteUpdateBaseSettingsProvider : SettingsProviderBase, IAutoRemoteUpdateBaseSettingsProvider
{
    /// <summary>
    /// Holds the most recently built settings, and GetSettingsRetrieved reports whether it has been
    /// set.
    /// </summary>
    private AutoRemoteUpdateBaseSettings _autoRemoteUpdateBaseSettings = null!;
    /// <summary>
    /// RetrieveSettingsConcrete reads the section name from here, and each Get call overwrites it
    /// before building.
    /// </summary>
    private string _mainSection;
    private readonly ILogger<AutoRemoteUpdateBaseSettings> _logger;

    public AutoRemoteUpdateBaseSettingsProvider(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _mainSection = "";
        _logger = loggerFactory.CreateLogger<AutoRemoteUpdateBaseSettings>();
    }

    /**
     * Returns the AutoRemoteUpdateBaseSettings or throws an exception if not found in the appsettings.
     */
    public AutoRemoteUpdateBaseSettings Get(string mainSection)
    {
        // This must come before the next line, because RetrieveSettingsConcrete takes the section
        // name from this field rather than from a parameter.
        _mainSection = mainSection;
        RetrieveSettingsConcrete();
        if (_autoRemoteUpdateBaseSettings == null)
        {
            _logger.LogError("[{mainSection}] not provided in appsettings.json", _mainSection);
            throw new CoreConfigurationException(_mainSection + " not provided in appsettings.json");
        }

        return _autoRemoteUpdateBaseSettings;
    }

    protected override void RetrieveSettingsConcrete()
    {
        IConfigurationSection section = GetSectionConcrete(_mainSection);
        // Subsection values are read as strings and converted to booleans, keyed by name; for a
        // main section called Update this reads Update:FileNames.
        IDictionary<string, bool> fileNameSection = GetSectionConcrete($"{_mainSection}:FileNames").GetDictionary()
            .ToBoolean();
        IDictionary<string, string> prepareCommands = GetSectionConcrete($"{_mainSection}:PrepareCommands").GetDictionary();
        IList<AutomationCommand> installCommands =
            GetSectionConcrete($"{_mainSection}:InstallCommands").Get<IList<AutomationCommand>?>() ?? [];
        AutoRemoteUpdateBaseSettings autoRemoteUpdateBaseSettings = new AutoRemoteUpdateBaseSettings
        {
            BaseSourceUrl = section.GetString("BaseSourceUrl"),
            LogsDirectory = section.GetString("LogsDirectory"),
            Version = section.GetString("Version"),
            CommandTimeoutSeconds = section.GetInteger("CommandTimeoutSeconds"),
            CommandIdleTimeoutSeconds = section.GetInteger("CommandIdleTimeoutSeconds"),
            FileNames = fileNameSection,
            PrepareCommands = prepareCommands,
            InstallCommands = installCommands,
        };
        _autoRemoteUpdateBaseSettings = autoRemoteUpdateBaseSettings;
    }

    protected override bool GetSettingsRetrieved()
    {
        return _autoRemoteUpdateBaseSettings != null;
    }
}
