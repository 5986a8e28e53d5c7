// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): builds the command that the
// parameters name, over SSH.NET. "SshCommandType" RunShellCommand / RunShellCmdAndWait, "ScpCommandRequestType"
// CopyLocalFiles / Download, "SftpCommandRequestType" CopyLocalFiles; any other parameters give null.
using Microsoft.Extensions.Logging;
using Prireto.Common.Network.Domain;
using Prireto.Common.Network.Enumerations;
using Prireto.Common.Network.Interfaces;
using Prireto.Common.Network.Scp;
using Prireto.Common.Network.Sftp;
using Prireto.Common.Network.Ssh;

namespace Prireto.Common.Network;

public class NetworkCommandFactory : INetworkCommandFactory
{
    private readonly ILoggerFactory _loggerFactory;

    public NetworkCommandFactory(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
    }

    public INetworkCommand? Build(NetworkClientCredentials credentials, string name, IList<KeyValuePair<string, string>>? parameters)
    {
        var values = new NetworkCommandParameters(parameters);
        var logger = _loggerFactory.CreateLogger("Prireto.Common.Network." + (string.IsNullOrWhiteSpace(name) ? "Command" : name));

        if (values.TryGetEnum<SshCommandType>("SshCommandType", out var sshCommandType))
        {
            return sshCommandType switch
            {
                SshCommandType.RunShellCommand => new SshRunShellCommand(credentials, name, values, logger),
                SshCommandType.RunShellCmdAndWait => new SshRunShellCmdAndWaitCommand(credentials, name, values, logger),
                _ => null
            };
        }

        if (values.TryGetEnum<ScpCommandRequestType>("ScpCommandRequestType", out var scpCommandType))
        {
            return scpCommandType switch
            {
                ScpCommandRequestType.CopyLocalFiles => new ScpCopyLocalFilesCommand(credentials, name, values, logger),
                ScpCommandRequestType.Download => new ScpCopyRemoteFilesCommand(credentials, name, values, logger),
                _ => null
            };
        }

        if (values.TryGetEnum<SftpCommandRequestType>("SftpCommandRequestType", out var sftpCommandType))
        {
            return sftpCommandType switch
            {
                SftpCommandRequestType.CopyLocalFiles => new SftpCopyLocalFilesCommand(credentials, name, values, logger),
                _ => null
            };
        }

        logger.LogWarning("No network command for [{name}]: the parameters name no SSH, SCP or SFTP command", name);
        return null;
    }
}
