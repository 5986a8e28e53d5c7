// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): downloads "SourceFiles" (comma
// separated names) from the remote "SourceDirectory" into the local "TargetDirectory" over SCP. "LastFileIndex" is the
// number of files of the request already downloaded before: progress counts on from it.
using Microsoft.Extensions.Logging;
using Prireto.Common.Network.Domain;
using Prireto.Common.Network.Interfaces;
using Prireto.Common.Network.Ssh;
using Renci.SshNet;

namespace Prireto.Common.Network.Scp;

public class ScpCopyRemoteFilesCommand : INetworkCommand
{
    private readonly NetworkClientCredentials _credentials;
    private readonly string _name;
    private readonly ILogger _logger;

    public ScpCopyRemoteFilesCommand(NetworkClientCredentials credentials, string name, NetworkCommandParameters parameters, ILogger logger)
    {
        _credentials = credentials;
        _name = name;
        _logger = logger;
        SourceDirectory = parameters.GetString("SourceDirectory");
        TargetDirectory = parameters.GetString("TargetDirectory");
        SourceFiles = parameters.GetList("SourceFiles");
        LastFileIndex = parameters.GetInt("LastFileIndex");
    }

    public string SourceDirectory { get; }
    public string TargetDirectory { get; }
    public IList<string> SourceFiles { get; }
    public int LastFileIndex { get; }

    /// <summary>Downloads the files under their own names.</summary>
    public NetworkCommandResponse Execute() => ExecuteWithProgress(null, null);

    /// <summary>
    /// Downloads the files, each saved under <paramref name="rename"/>(its name) when given; after each file reports
    /// LastFileIndex plus the number downloaded so far to <paramref name="progress"/>. Success with the saved names
    /// (one a line) as Content; an error message when a file fails (the files before it stay).
    /// </summary>
    public NetworkCommandResponse ExecuteWithProgress(IProgress<int>? progress, Func<string, string>? rename)
    {
        if (string.IsNullOrWhiteSpace(SourceDirectory) || string.IsNullOrWhiteSpace(TargetDirectory))
        {
            return new NetworkCommandResponse { Success = false, Message = "Source and target directories are required" };
        }

        if (SourceFiles.Count == 0)
        {
            return new NetworkCommandResponse { Success = true, Message = "No files to download" };
        }

        var connectResponse = SshClientConnector.Connect(new ScpClient(SshClientConnector.BuildConnectionInfo(_credentials)), _credentials, _logger);
        if (!connectResponse.IsSuccess)
        {
            return new NetworkCommandResponse { Success = false, Message = connectResponse.Message };
        }

        using var client = connectResponse.Value;
        var saved = new List<string>();
        try
        {
            Directory.CreateDirectory(TargetDirectory);
            foreach (var sourceFile in SourceFiles)
            {
                var fileName = Path.GetFileName(sourceFile);
                var remotePath = SourceDirectory.TrimEnd('/') + "/" + sourceFile;
                var localName = rename?.Invoke(fileName) ?? fileName;
                client.Download(remotePath, new FileInfo(Path.Combine(TargetDirectory, localName)));
                saved.Add(localName);
                progress?.Report(LastFileIndex + saved.Count);
                _logger.LogDebug("[{name}] downloaded [{remotePath}] from [{host}] as [{localName}]", _name, remotePath, _credentials.Host, localName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("[{name}] download from [{host}]:[{source}] failed after [{count}] files: [{errorMessage}]",
                _name, _credentials.Host, SourceDirectory, saved.Count, ex.Message);
            return new NetworkCommandResponse
            {
                Success = false,
                Content = string.Join('\n', saved),
                Message = ex.Message,
                NeedsReconnect = !client.IsConnected
            };
        }
        finally
        {
            client.Disconnect();
        }

        return new NetworkCommandResponse { Success = true, Content = string.Join('\n', saved) };
    }
}
