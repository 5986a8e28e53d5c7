// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): uploads the files of the local
// "SourceDirectory" (its top level) into the remote "TargetDirectory" over SCP; "NeedRealtimeDisplay" logs each file.
using Microsoft.Extensions.Logging;
using Prireto.Common.Network.Domain;
using Renci.SshNet;

namespace Prireto.Common.Network.Scp;

public class ScpCopyLocalFilesCommand : CopyLocalFilesCommand<ScpClient>
{
    public ScpCopyLocalFilesCommand(NetworkClientCredentials credentials, string name, NetworkCommandParameters parameters, ILogger logger)
        : base("SCP", credentials, name, parameters, logger)
    {
        NeedRealtimeDisplay = parameters.GetBool("NeedRealtimeDisplay");
    }

    public bool NeedRealtimeDisplay { get; }

    protected override ScpClient CreateClient(ConnectionInfo connectionInfo) => new(connectionInfo);

    protected override void Upload(ScpClient client, FileInfo file, string remotePath)
    {
        client.Upload(file, remotePath);
        if (NeedRealtimeDisplay)
        {
            Logger.LogInformation("[{name}] uploaded [{file}] to [{host}]:[{remotePath}]", Name, file.Name, Credentials.Host, remotePath);
        }
    }
}
