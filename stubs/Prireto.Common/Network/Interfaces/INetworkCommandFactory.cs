// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): builds the SSH/SCP/SFTP command that the parameters name
// (e.g. "SshCommandType"="RunShellCommand", "ScpCommandRequestType"="CopyLocalFiles", "SftpCommandRequestType"="CopyLocalFiles");
// null when the parameters name no known command.
using Prireto.Common.Network.Domain;

namespace Prireto.Common.Network.Interfaces;

public interface INetworkCommandFactory
{
    INetworkCommand? Build(NetworkClientCredentials credentials, string name, IList<KeyValuePair<string, string>>? parameters);
}
