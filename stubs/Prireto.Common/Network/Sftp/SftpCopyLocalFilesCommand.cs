// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): uploads the files of the local
// "SourceDirectory" (its top level) into the remote "TargetDirectory" over SFTP, creating the directory when missing.
using Microsoft.Extensions.Logging;
using Prireto.Common.Network.Domain;
using Renci.SshNet;

namespace Prireto.Common.Network.Sftp;

public class SftpCopyLocalFilesCommand : CopyLocalFilesCommand<SftpClient>
{
    public SftpCopyLocalFilesCommand(NetworkClientCredentials credentials, string name, NetworkCommandParameters parameters, ILogger logger)
        : base("SFTP", credentials, name, parameters, logger)
    {
    }

    protected override SftpClient CreateClient(ConnectionInfo connectionInfo) => new(connectionInfo);

    protected override void PrepareTarget(SftpClient client, string target)
    {
        if (!client.Exists(target))
        {
            client.CreateDirectory(target);
        }
    }

    protected override void Upload(SftpClient client, FileInfo file, string remotePath)
    {
        using var stream = file.OpenRead();
        client.UploadFile(stream, remotePath, true);
    }
}
