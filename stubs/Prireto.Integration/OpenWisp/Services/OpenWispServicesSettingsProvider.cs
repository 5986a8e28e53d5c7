// Stand-in for the maker's library Prireto.Integration.OpenWisp (not served by any registry): reads the OpenWisp service's settings.
using Microsoft.Extensions.Configuration;
using Prireto.Common.Core.Exceptions;
using Prireto.Integration.OpenWisp.Services.Domain;
using Prireto.Integration.OpenWisp.Services.Interfaces;

namespace Prireto.Integration.OpenWisp.Services;

/// <summary>Reads the section <c>OpenWispServiceSettings</c> of appsettings.json.</summary>
public class OpenWispServicesSettingsProvider : IOpenWispServicesSettingsProvider
{
    public const string SectionName = "OpenWispServiceSettings";

    private readonly IConfiguration _configuration;

    public OpenWispServicesSettingsProvider(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public OpenWispServiceSettings Get() =>
        _configuration.GetSection(SectionName).Get<OpenWispServiceSettings>()
        ?? throw new CoreConfigurationException($"{SectionName} not provided in appsettings.json");
}
