// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): runs "ShellCommand" in
// "WorkingDirectory" on a connected client and waits for it ("TimeOutSeconds", "IdleTimeoutSeconds"; 0 waits without limit).
// "NeedRealtimeDisplay" logs the output as it comes, "WriteToFile" appends it to "FilePath" (when given), "ReturnResult"
// returns it as Content.
using Microsoft.Extensions.Logging;
using Prireto.Common.Network.Domain;
using Prireto.Common.Network.Interfaces;
using Renci.SshNet;

namespace Prireto.Common.Network.Ssh;

public class SshRunShellCmdAndWaitCommand : INetworkCommand
{
    private readonly NetworkClientCredentials _credentials;
    private readonly string _name;
    private readonly ILogger _logger;

    public SshRunShellCmdAndWaitCommand(NetworkClientCredentials credentials, string name, NetworkCommandParameters parameters, ILogger logger)
    {
        _credentials = credentials;
        _name = name;
        _logger = logger;
        ShellCommand = parameters.GetString("ShellCommand");
        WorkingDirectory = parameters.GetString("WorkingDirectory");
        TimeoutSeconds = parameters.GetInt("TimeOutSeconds");
        IdleTimeoutSeconds = parameters.GetInt("IdleTimeoutSeconds");
        NeedRealtimeDisplay = parameters.GetBool("NeedRealtimeDisplay");
        WriteToFile = parameters.GetBool("WriteToFile");
        ReturnResult = parameters.GetBool("ReturnResult");
        FilePath = parameters.GetString("FilePath");
    }

    public string ShellCommand { get; }
    public string WorkingDirectory { get; }
    public int TimeoutSeconds { get; }
    public int IdleTimeoutSeconds { get; }
    public bool NeedRealtimeDisplay { get; }
    public bool WriteToFile { get; }
    public bool ReturnResult { get; }
    public string FilePath { get; }

    /// <summary>Connects with the command's credentials, runs it and disconnects.</summary>
    public NetworkCommandResponse Execute()
    {
        var connectResponse = SshClientConnector.Connect(_credentials, _logger);
        if (!connectResponse.IsSuccess)
        {
            return new NetworkCommandResponse { Success = false, Message = connectResponse.Message };
        }

        using var client = connectResponse.Value;
        try
        {
            return ExecuteAsync(client).GetAwaiter().GetResult();
        }
        finally
        {
            client.Disconnect();
        }
    }

    /// <summary>Runs the command on <paramref name="client"/> (already connected; the caller keeps it).</summary>
    public async Task<NetworkCommandResponse> ExecuteAsync(SshClient client)
    {
        _logger.LogDebug("[{name}] running [{command}] in [{workingDirectory}] on [{host}]", _name, ShellCommand, WorkingDirectory, _credentials.Host);
        var writeToFile = WriteToFile && !string.IsNullOrWhiteSpace(FilePath);
        if (writeToFile)
        {
            await AppendAsync($"[{DateTime.UtcNow}] -> {_name}: {ShellCommand}{Environment.NewLine}");
        }

        var pending = new List<string>();
        var response = await SshCommandRunner.RunAsync(client, ShellCommand, WorkingDirectory, TimeoutSeconds, IdleTimeoutSeconds,
            text =>
            {
                if (NeedRealtimeDisplay)
                {
                    _logger.LogInformation("[{name}] {output}", _name, text.TrimEnd());
                }

                if (writeToFile)
                {
                    pending.Add(text);
                }
            }, _logger);

        if (writeToFile)
        {
            await AppendAsync(string.Concat(pending));
            if (!response.Success)
            {
                await AppendAsync($"[{DateTime.UtcNow}] -> {_name} failed: {(string.IsNullOrEmpty(response.Message) ? "timeout" : response.Message)}{Environment.NewLine}");
            }
        }

        if (!ReturnResult)
        {
            response.Content = string.Empty;
        }

        return response;
    }

    private async Task AppendAsync(string text)
    {
        var directory = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await File.AppendAllTextAsync(FilePath, text);
    }
}
