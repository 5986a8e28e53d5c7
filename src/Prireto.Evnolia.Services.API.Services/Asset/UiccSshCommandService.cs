/*
 * Runs one shell command on a vehicle over SSH, opening a new connection for each call with the
 * default username and password from the vehicle settings. The two public entry points differ only
 * in flags. ExecuteAsync asks for realtime display and for writing output to a per-vehicle log
 * file in the working directory, while ExecuteQuietAsync turns both off. Each call connects,
 * builds a "RunShellCmdAndWait" parameter list and has the command factory build the command
 * object. It then runs the command on the connected client, disconnects, and maps the outcome to a
 * success, warning or error Response.
 */
using Prireto.Common.Core;
using Prireto.Common.Core.Configuration;
using Prireto.Common.Core.Extensions;
using Prireto.Common.Network;
using Prireto.Common.Network.Domain;
using Prireto.Common.Network.Interfaces;
using Prireto.Common.Network.Ssh;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Microsoft.Extensions.Logging;
using Renci.SshNet;

namespace Prireto.Evnolia.Services.API.Services.Asset;

public class UiccSshCommandService : IUiccSshCommandService
{
    private readonly INetworkCommandFactory _networkCommandFactory;
    private readonly VehicleInfoSettings _vehicleInfoSettings;
    private readonly ILogger<UiccSshCommandService> _logger;
    /// <summary>
    /// The log file path is built by plain concatenation with this configured value.
    /// </summary>
    private readonly string _workingDirectory = ConfigurationHelper.Get().GetString("Application:WorkingDirectory");

    public UiccSshCommandService(
        INetworkCommandFactory networkCommandFactory,
        IVehicleInfoSettingsProvider vehicleInfoSettingsProvider,
        ILoggerFactory loggerFactory)
    {
        _networkCommandFactory = networkCommandFactory;
        // The settings are read once at construction, so later changes to the credentials are not
        // picked up by this instance.
        _vehicleInfoSettings = vehicleInfoSettingsProvider.Get();
        _logger = loggerFactory.CreateLogger<UiccSshCommandService>();
    }

    public async Task<Response<NetworkCommandResponse>> ExecuteAsync(VehicleIp vehicle, string command)
    {
        return await ExecuteAsync(vehicle, command, true, true);
    }

    public async Task<Response<NetworkCommandResponse>> ExecuteQuietAsync(VehicleIp vehicle, string command)
    {
        return await ExecuteAsync(vehicle, command, false, false);
    }

    private async Task<Response<NetworkCommandResponse>> ExecuteAsync(VehicleIp vehicle, string command, bool needRealtimeDisplay, bool writeToFile)
    {
        NetworkClientCredentials networkClientCredentials = BuildNetworkClientCredentials(vehicle);
        // If the connection fails, an error carrying the connector's message is returned and no
        // command runs.
        Response<SshClient> sshConnectResponse = SshClientConnector.Connect(networkClientCredentials, _logger);

        if (!sshConnectResponse.IsSuccess)
        {
            return Response<NetworkCommandResponse>.Error(sshConnectResponse.Message, "ExecuteAsync");
        }

        using SshClient sshClient = sshConnectResponse.Value!;

        // The finally block disconnects even when running the command throws; the using
        // declaration then disposes the client.
        try
        {
            // For example, VehicleId "42" gives "{workingDirectory}remote_cmd_42.log"; the path is
            // empty when nothing is written to a file.
            string logFilePath = writeToFile
                ? _workingDirectory + "remote_cmd_" + vehicle.VehicleId + ".log"
                : string.Empty;
            // ReturnResult is always true, so the command's output comes back in the response
            // Content that callers read.
            IList<KeyValuePair<string, string>> remoteCmdParameters = BuildSshRunShellCmdAndWaitCommandParameters(command, logFilePath, true,
                needRealtimeDisplay, writeToFile);

            return await ExecuteSshCommandAsync(
                sshClient, vehicle, "ExecuteRemoteCommand", remoteCmdParameters);
        }
        finally
        {
            sshClient.Disconnect();
        }
    }

    private async Task<Response<NetworkCommandResponse>> ExecuteSshCommandAsync(
        SshClient sshClient, VehicleIp vehicle, string commandName, IList<KeyValuePair<string, string>>? commandParameters)
    {
        // The credentials are rebuilt here because the factory needs them to build the command
        // object.
        NetworkClientCredentials networkClientCredentials = BuildNetworkClientCredentials(vehicle);
        object networkCommand = _networkCommandFactory.Build(networkClientCredentials, commandName, commandParameters);

        // Only a SshRunShellCmdAndWaitCommand is run; any other object, or null, ends in the error
        // below.
        if (networkCommand is SshRunShellCmdAndWaitCommand cmd)
        {
            NetworkCommandResponse response = await cmd.ExecuteAsync(sshClient);
            if (response.Success)
            {
                return Response<NetworkCommandResponse>.Success(response, "", "ExecuteSshCommandAsync");
            }
            // A failure with an empty message is reported as a timeout error. A failure with a
            // message becomes a warning that still carries the response.
            return string.IsNullOrEmpty(response.Message)
                ? Response<NetworkCommandResponse>.Error("Error timeout", "ExecuteSshCommandAsync")
                : Response<NetworkCommandResponse>.Warning(response, response.Message, "ExecuteSshCommandAsync");
        }

        _logger.LogError("NetworkCommand is null");
        return Response<NetworkCommandResponse>.Error("NetworkCommand is null", "ExecuteSshCommandAsync");
    }

    /// <summary>
    /// The working directory defaults to empty and both timeouts to 0. Every value is passed as a
    /// string, and booleans become "True" or "False".
    /// </summary>
    private static IList<KeyValuePair<string, string>> BuildSshRunShellCmdAndWaitCommandParameters(
        string command, string filePath, bool returnResult,
        bool needRealtimeDisplay = true, bool writeToFile = true, string workingDir = "",
        int timeoutSeconds = 0, int idleTimeoutSeconds = 0)
    {
        return new List<KeyValuePair<string, string>>
        {
            new("SshCommandType", "RunShellCmdAndWait"),
            new("ShellCommand", command),
            new("WorkingDirectory", workingDir),
            new("TimeOutSeconds", timeoutSeconds.ToString()),
            new("IdleTimeoutSeconds", idleTimeoutSeconds.ToString()),
            new("NeedRealtimeDisplay", needRealtimeDisplay.ToString()),
            new("WriteToFile", writeToFile.ToString()),
            new("ReturnResult", returnResult.ToString()),
            new("FilePath", filePath)
        };
    }

    /// <summary>
    /// The connection name is only a readable label built from the vehicle id; the host is the
    /// vehicle's IP address.
    /// </summary>
    private NetworkClientCredentials BuildNetworkClientCredentials(VehicleIp vehicle)
    {
        return new NetworkClientCredentials
        {
            Host = vehicle.IpAddress,
            Name = "Connect to vehicle " + vehicle.VehicleId,
            UserName = _vehicleInfoSettings.DefaultUsername,
            Password = _vehicleInfoSettings.DefaultPassword
        };
    }
}
