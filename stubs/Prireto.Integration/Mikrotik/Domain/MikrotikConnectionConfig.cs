// Stand-in for the maker's library Prireto.Integration.Mikrotik (not served by any registry): how to reach a Mikrotik router's API.
namespace Prireto.Integration.Mikrotik.Domain;

public class MikrotikConnectionConfig
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
