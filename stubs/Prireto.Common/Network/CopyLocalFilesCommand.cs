// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): what the SCP and SFTP uploads
// share: the files of the local "SourceDirectory" (its top level) uploaded into the remote "TargetDirectory".
using Microsoft.Extensions.Logging;
using Prireto.Common.Network.Domain;
using Prireto.Common.Network.Interfaces;
using Prireto.Common.Network.Ssh;
using Renci.SshNet;

namespace Prireto.Common.Network;

public abstract class CopyLocalFilesCommand<TClient> : INetworkCommand where TClient : BaseClient
{
    private readonly string _protocol;

    protected CopyLocalFilesCommand(string protocol, NetworkClientCredentials credentials, string name,
        NetworkCommandParameters parameters, ILogger logger)
    {
        _protocol = protocol;
        Credentials = credentials;
        Name = name;
        Logger = logger;
        SourceDirectory = parameters.GetString("SourceDirectory");
        TargetDirectory = parameters.GetString("TargetDirectory");
    }

    public string SourceDirectory { get; }
    public string TargetDirectory { get; }
    protected NetworkClientCredentials Credentials { get; }
    protected string Name { get; }
    protected ILogger Logger { get; }

    protected abstract TClient CreateClient(ConnectionInfo connectionInfo);

    /// <summary>Readies the remote directory before the first file.</summary>
    protected virtual void PrepareTarget(TClient client, string target)
    {
    }

    protected abstract void Upload(TClient client, FileInfo file, string remotePath);

    /// <summary>Success with the uploaded file names (one a line) as Content; an error message when a file fails.</summary>
    public NetworkCommandResponse Execute()
    {
        if (!Directory.Exists(SourceDirectory))
        {
            return new NetworkCommandResponse { Success = false, Message = $"Source directory {SourceDirectory} does not exist" };
        }

        if (string.IsNullOrWhiteSpace(TargetDirectory))
        {
            return new NetworkCommandResponse { Success = false, Message = "No target directory given" };
        }

        var connectResponse = SshClientConnector.Connect(CreateClient(SshClientConnector.BuildConnectionInfo(Credentials)), Credentials, Logger);
        if (!connectResponse.IsSuccess)
        {
            return new NetworkCommandResponse { Success = false, Message = connectResponse.Message };
        }

        using var client = connectResponse.Value;
        var uploaded = new List<string>();
        try
        {
            var target = TargetDirectory.TrimEnd('/');
            PrepareTarget(client, target);
            foreach (var file in new DirectoryInfo(SourceDirectory).GetFiles().OrderBy(x => x.Name, StringComparer.Ordinal))
            {
                Upload(client, file, target + "/" + file.Name);
                uploaded.Add(file.Name);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError("[{name}] {protocol} upload to [{host}]:[{target}] failed after [{count}] files: [{errorMessage}]",
                Name, _protocol, Credentials.Host, TargetDirectory, uploaded.Count, ex.Message);
            return new NetworkCommandResponse
            {
                Success = false,
                Content = string.Join('\n', uploaded),
                Message = ex.Message,
                NeedsReconnect = !client.IsConnected
            };
        }
        finally
        {
            client.Disconnect();
        }

        Logger.LogDebug("[{name}] uploaded [{count}] files to [{host}]:[{target}]", Name, uploaded.Count, Credentials.Host, TargetDirectory);
        return new NetworkCommandResponse { Success = true, Content = string.Join('\n', uploaded) };
    }
}
