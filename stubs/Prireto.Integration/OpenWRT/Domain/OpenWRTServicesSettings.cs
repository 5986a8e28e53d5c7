// Stand-in for the maker's library Prireto.Integration.OpenWRT (not served by any registry): the SSH logins of the OpenWRT routers.
namespace Prireto.Integration.OpenWRT.Domain;

public class OpenWRTServicesSettings
{
    /// <summary>The logins by name (e.g. "DEFAULT").</summary>
    public IDictionary<string, OpenWRTCredentials> Credentials { get; set; } = new Dictionary<string, OpenWRTCredentials>();
}
