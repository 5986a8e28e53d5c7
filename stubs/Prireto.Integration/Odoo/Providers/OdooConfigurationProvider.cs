// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): reads the Odoo settings.
using Microsoft.Extensions.Configuration;
using Prireto.Common.Core.Exceptions;
using Prireto.Integration.Odoo.Interfaces;

namespace Prireto.Integration.Odoo.Providers;

/// <summary>Reads the section <c>OdooConfiguration</c> of appsettings.json.</summary>
public class OdooConfigurationProvider : IOdooConfigurationProvider
{
    public const string SectionName = "OdooConfiguration";

    private readonly IConfiguration _configuration;

    public OdooConfigurationProvider(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public OdooConfiguration Get() =>
        _configuration.GetSection(SectionName).Get<OdooConfiguration>()
        ?? throw new CoreConfigurationException($"{SectionName} not provided in appsettings.json");
}
