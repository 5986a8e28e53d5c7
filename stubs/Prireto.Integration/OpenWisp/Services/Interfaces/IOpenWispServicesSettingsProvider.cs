// Stand-in for the maker's library Prireto.Integration.OpenWisp (not served by any registry).
using Prireto.Integration.OpenWisp.Services.Domain;

namespace Prireto.Integration.OpenWisp.Services.Interfaces;

public interface IOpenWispServicesSettingsProvider
{
    OpenWispServiceSettings Get();
}
