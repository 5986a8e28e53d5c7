// Stand-in for the maker's library Prireto.Integration.Mikrotik (not served by any registry): the settings of the AWS Cloud Hosted Router.
namespace Prireto.Integration.Mikrotik.Domain;

public class AwsChrConnectionSettings
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;

    public MikrotikConnectionConfig ToMikrotikConnectionConfig() =>
        new() { Host = Host, Port = Port, UserName = UserName, Password = Password };
}
