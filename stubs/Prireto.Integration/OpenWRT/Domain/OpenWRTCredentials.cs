// Stand-in for the maker's library Prireto.Integration.OpenWRT (not served by any registry): a named SSH login of the OpenWRT routers.
namespace Prireto.Integration.OpenWRT.Domain;

public class OpenWRTCredentials
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
