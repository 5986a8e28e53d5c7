// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): where and as whom an SSH/SCP/SFTP command connects.
namespace Prireto.Common.Network.Domain;

public class NetworkClientCredentials
{
    public string Name { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 22;
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;

    /// <summary>Connection timeout in seconds; 0 keeps the client's default.</summary>
    public int Timeout { get; set; }
}
