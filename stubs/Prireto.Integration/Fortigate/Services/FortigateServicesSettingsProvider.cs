// Stand-in for the maker's library Prireto.Integration.Fortigate (not served by any registry): reads the FortiGate settings.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core.Configuration;
using Prireto.Common.Core.Exceptions;
using Prireto.Common.Core.Extensions;
using Prireto.Integration.Fortigate.Domain;
using Prireto.Integration.Fortigate.Interfaces;

namespace Prireto.Integration.Fortigate.Services;

/// <summary>Reads the section <c>FortigateServicesSettings</c> of appsettings.json once and serves it.</summary>
public class FortigateServicesSettingsProvider : SettingsProviderBase, IFortigateServicesSettingsProvider
{
    public const string SectionName = "FortigateServicesSettings";

    private static FortigateServicesSettings? _settings;

    public FortigateServicesSettingsProvider(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
    }

    public FortigateServicesSettings Get()
    {
        RetrieveSettings();
        return _settings ?? throw new CoreConfigurationException($"{SectionName} not provided in appsettings.json");
    }

    protected override void RetrieveSettingsConcrete()
    {
        var section = GetSectionConcrete(SectionName);
        if (section.Exists())
        {
            _settings = new FortigateServicesSettings { BaseUrl = section.GetString("BaseUrl") };
        }
    }

    protected override bool GetSettingsRetrieved() => _settings != null;
}
