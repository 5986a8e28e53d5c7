// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): uploads the files of the local
// "SourceDirectory" (its top level) into the remote "TargetDirectory" over SCP; "NeedRealtimeDisplay" logs each file.
using Microsoft.Extensions.Logging;
using Prireto.Common.Network.Domain;
using Prireto.Common.Network.Interfaces;
using Prireto.Common.Network.Ssh;
using Renci.SshNet;

namespace Prireto.Common.Network.Scp;

public class ScpCopyLocalFilesCommand : INetworkCommand
{
    private readonly NetworkClientCredentials _credentials;
    private readonly string _name;
    private readonly ILogger _logger;

    public ScpCopyLocalFilesCommand(NetworkClientCredentials credentials, string name, NetworkCommandParameters parameters, ILogger logger)
    {
        _credentials = credentials;
        _name = name;
        _logger = logger;
        SourceDirectory = parameters.GetString("SourceDirectory");
        TargetDirectory = parameters.GetString("TargetDirectory");
        NeedRealtimeDisplay = parameters.GetBool("NeedRealtimeDisplay");
    }

    public string SourceDirectory { get; }
    public string TargetDirectory { get; }
    public bool NeedRealtimeDisplay { get; }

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

        var connectResponse = SshClientConnector.Connect(new ScpClient(SshClientConnector.BuildConnectionInfo(_credentials)), _credentials, _logger);
        if (!connectResponse.IsSuccess)
        {
            return new NetworkCommandResponse { Success = false, Message = connectResponse.Message };
        }

        using var client = connectResponse.Value;
        var uploaded = new List<string>();
        try
        {
            foreach (var file in new DirectoryInfo(SourceDirectory).GetFiles().OrderBy(x => x.Name, StringComparer.Ordinal))
            {
                var remotePath = TargetDirectory.TrimEnd('/') + "/" + file.Name;
                client.Upload(file, remotePath);
                uploaded.Add(file.Name);
                if (NeedRealtimeDisplay)
                {
                    _logger.LogInformation("[{name}] uploaded [{file}] to [{host}]:[{remotePath}]", _name, file.Name, _credentials.Host, remotePath);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("[{name}] upload to [{host}]:[{target}] failed after [{count}] files: [{errorMessage}]",
                _name, _credentials.Host, TargetDirectory, uploaded.Count, ex.Message);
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

        return new NetworkCommandResponse { Success = true, Content = string.Join('\n', uploaded) };
    }
}
