// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): connects, runs "ShellCommand"
// and returns its output as Content.
using Microsoft.Extensions.Logging;
using Prireto.Common.Network.Domain;
using Prireto.Common.Network.Interfaces;

namespace Prireto.Common.Network.Ssh;

public class SshRunShellCommand : INetworkCommand
{
    private readonly NetworkClientCredentials _credentials;
    private readonly string _name;
    private readonly ILogger _logger;

    public SshRunShellCommand(NetworkClientCredentials credentials, string name, NetworkCommandParameters parameters, ILogger logger)
    {
        _credentials = credentials;
        _name = name;
        _logger = logger;
        ShellCommand = parameters.GetString("ShellCommand");
        TimeoutSeconds = parameters.GetInt("TimeOutSeconds");
    }

    public string ShellCommand { get; }
    public int TimeoutSeconds { get; }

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
            _logger.LogDebug("[{name}] running [{command}] on [{host}]", _name, ShellCommand, _credentials.Host);
            return SshCommandRunner.RunAsync(client, ShellCommand, string.Empty, TimeoutSeconds, 0, null, _logger).GetAwaiter().GetResult();
        }
        finally
        {
            client.Disconnect();
        }
    }
}
