// Stand-in for the maker's library Prireto.Integration.OpenWRT (not served by any registry).
namespace Prireto.Integration.OpenWRT.Interfaces;

public interface IOpenWRTPasswordManagerServices
{
}
