// Stand-in for the maker's library Prireto.Integration.Mikrotik (not served by any registry): reads a Mikrotik router
// (RouterOS) over SSH; here the device stand-in on 127.0.0.2 answers from stubs/device/answers.
using Microsoft.Extensions.Logging;
using Prireto.Common.Network.Domain;
using Prireto.Common.Network.Ssh;
using Prireto.Integration.Mikrotik.Domain;
using Prireto.Integration.Mikrotik.Interfaces;
using Renci.SshNet;

namespace Prireto.Integration.Mikrotik.Services;

public class MikrotikServices : IMikrotikServices
{
    private readonly MikrotikConnectionConfig _config;
    private readonly ILogger<MikrotikServices> _logger;

    public MikrotikServices(MikrotikConnectionConfig config, ILogger<MikrotikServices> logger)
    {
        _config = config;
        _logger = logger;
    }

    /// <summary>The active PPP connections and the PPP accounts (secrets) of the router; empty when it cannot be reached.</summary>
    public VirtualRouterInfo GetVirtualRouterInfo(CancellationToken cancellationToken)
    {
        var credentials = new NetworkClientCredentials
        {
            Name = "Mikrotik", Host = _config.Host, Port = _config.Port, UserName = _config.UserName, Password = _config.Password
        };
        var connectResponse = SshClientConnector.Connect(credentials, _logger);
        if (!connectResponse.IsSuccess)
        {
            return new VirtualRouterInfo();
        }

        using var client = connectResponse.Value;
        return new VirtualRouterInfo
        {
            Connections = ReadNames(client, "/ppp active print terse").Select(x => new MKActiveConnection { Name = x }).ToList(),
            Secrets = ReadNames(client, "/ppp secret print terse").Select(x => new MKPppSecret { Name = x }).ToList()
        };
    }

    /// <summary>"print terse" prints one item a line as key=value pairs: the value of each line's name.</summary>
    private IEnumerable<string> ReadNames(SshClient client, string commandText)
    {
        using var command = client.RunCommand(commandText);
        if (command.ExitStatus != 0)
        {
            _logger.LogError("Mikrotik [{host}] answered [{command}] with [{exitStatus}] [{error}]", _config.Host, commandText, command.ExitStatus, command.Error);
        }

        return command.Result.Split('\n')
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(x => x.StartsWith("name=")))
            .OfType<string>()
            .Select(x => x["name=".Length..].Trim('"'))
            .ToList();
    }
}
