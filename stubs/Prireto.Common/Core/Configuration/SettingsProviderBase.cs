// Stand-in for the maker's library Prireto.Common.Core (not served by any registry):
// base of the settings providers; reads once, then serves what it read.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Prireto.Common.Core.Configuration;

public abstract class SettingsProviderBase
{
    private static readonly object Lock = new();

    protected SettingsProviderBase(ILoggerFactory loggerFactory)
    {
    }

    protected void RetrieveSettings()
    {
        lock (Lock)
        {
            if (!GetSettingsRetrieved())
            {
                RetrieveSettingsConcrete();
            }
        }
    }

    protected IConfigurationSection GetSectionConcrete(string sectionName) => ConfigurationHelper.Get().GetSection(sectionName);

    protected abstract void RetrieveSettingsConcrete();

    protected abstract bool GetSettingsRetrieved();
}
