// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): opens SSH.NET clients
// (SSH, SCP, SFTP) with the host, port, user, password and timeout of the credentials.
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Common.Network.Domain;
using Renci.SshNet;

namespace Prireto.Common.Network.Ssh;

public static class SshClientConnector
{
    /// <summary>A connected SSH client (the caller disposes it), or an error saying why it could not connect.</summary>
    public static Response<SshClient> Connect(NetworkClientCredentials credentials, ILogger logger) =>
        Connect(new SshClient(BuildConnectionInfo(credentials)), credentials, logger);

    /// <summary>Connects <paramref name="client"/>; on failure disposes it and returns the error.</summary>
    public static Response<TClient> Connect<TClient>(TClient client, NetworkClientCredentials credentials, ILogger logger)
        where TClient : BaseClient
    {
        try
        {
            client.Connect();
            return Response<TClient>.Success(client, $"Connected to {credentials.Host}:{credentials.Port}", nameof(Connect));
        }
        catch (Exception ex)
        {
            client.Dispose();
            logger.LogError("Failed to connect to [{name}] [{host}]:[{port}] as [{userName}]: [{errorMessage}]",
                credentials.Name, credentials.Host, credentials.Port, credentials.UserName, ex.Message);
            return Response<TClient>.Error($"Failed to connect to {credentials.Host}:{credentials.Port}: {ex.Message}", nameof(Connect));
        }
    }

    public static ConnectionInfo BuildConnectionInfo(NetworkClientCredentials credentials)
    {
        var connectionInfo = new ConnectionInfo(credentials.Host, credentials.Port, credentials.UserName,
            new PasswordAuthenticationMethod(credentials.UserName, credentials.Password));
        if (credentials.Timeout > 0)
        {
            connectionInfo.Timeout = TimeSpan.FromSeconds(credentials.Timeout);
        }

        return connectionInfo;
    }
}
