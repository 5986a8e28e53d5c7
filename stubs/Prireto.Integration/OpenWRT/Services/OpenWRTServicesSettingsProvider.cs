// Stand-in for the maker's library Prireto.Integration.OpenWRT (not served by any registry): reads the OpenWRT settings.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core.Configuration;
using Prireto.Common.Core.Exceptions;
using Prireto.Integration.OpenWRT.Domain;
using Prireto.Integration.OpenWRT.Interfaces;

namespace Prireto.Integration.OpenWRT.Services;

/// <summary>Reads the section <c>OpenWRTServicesSettings</c> of appsettings.json once and serves it.</summary>
public class OpenWRTServicesSettingsProvider : SettingsProviderBase, IOpenWRTServicesSettingsProvider
{
    public const string SectionName = "OpenWRTServicesSettings";

    private static OpenWRTServicesSettings? _settings;

    public OpenWRTServicesSettingsProvider(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
    }

    public OpenWRTServicesSettings Get()
    {
        RetrieveSettings();
        return _settings ?? throw new CoreConfigurationException($"{SectionName} not provided in appsettings.json");
    }

    protected override void RetrieveSettingsConcrete()
    {
        var section = GetSectionConcrete(SectionName);
        if (section.Exists())
        {
            _settings = new OpenWRTServicesSettings
            {
                Credentials = section.GetSection("Credentials").Get<Dictionary<string, OpenWRTCredentials>>() ?? []
            };
        }
    }

    protected override bool GetSettingsRetrieved() => _settings != null;
}
