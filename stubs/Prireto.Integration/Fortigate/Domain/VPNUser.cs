// Stand-in for the maker's library Prireto.Integration.Fortigate (not served by any registry): one SSL-VPN user account of the FortiGate.
namespace Prireto.Integration.Fortigate.Domain;

public class VPNUser
{
    public string UserName { get; set; } = string.Empty;
}
