// Stand-in for the maker's library Prireto.Integration.OpenWRT (not served by any registry): shell commands on an
// OpenWRT router over SSH (SSH.NET through the network library), with the logins of the OpenWRT settings.
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Common.Network.Ssh;
using Prireto.Integration.OpenWRT.Domain;
using Prireto.Integration.OpenWRT.Interfaces;
using Renci.SshNet;

namespace Prireto.Integration.OpenWRT.Services;

public class OpenWRTSSHServiceClient : IOpenWRTSSHServiceClient
{
    private readonly IOpenWRTServicesSettingsProvider _settingsProvider;
    private readonly ILogger<OpenWRTSSHServiceClient> _logger;

    public OpenWRTSSHServiceClient(IOpenWRTServicesSettingsProvider settingsProvider, ILoggerFactory loggerFactory)
    {
        _settingsProvider = settingsProvider;
        _logger = loggerFactory.CreateLogger<OpenWRTSSHServiceClient>();
    }

    public OpenWRTCredentials? GetCredentials(string name) =>
        _settingsProvider.Get().Credentials.TryGetValue(name, out var credentials) ? credentials : null;

    /// <summary>Its standard output when it exits with 0; else an error with its standard error (or exit status).</summary>
    public async Task<Response<string>> ExecuteAsync(SshClient client, string command)
    {
        var response = await SshCommandRunner.RunAsync(client, command, string.Empty, 0, 0, null, _logger);
        return response.Success
            ? Response<string>.Success(response.Content, "", nameof(ExecuteAsync))
            : Response<string>.Error(response.Message, nameof(ExecuteAsync));
    }
}
