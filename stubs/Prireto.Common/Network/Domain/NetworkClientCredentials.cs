// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): where and as whom an SSH/SCP/SFTP command connects.
using Prireto.Common.Core.Configuration;

namespace Prireto.Common.Network.Domain;

public class NetworkClientCredentials
{
    public string Name { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;

    /// <summary>The devices' SSH port: <c>Network:SshPort</c> of appsettings.json when set, else 22.</summary>
    public int Port { get; set; } = int.TryParse(ConfigurationHelper.GetStringValue("Network", "SshPort"), out var port) ? port : 22;
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;

    /// <summary>Connection timeout in seconds; 0 keeps the client's default.</summary>
    public int Timeout { get; set; }
}
