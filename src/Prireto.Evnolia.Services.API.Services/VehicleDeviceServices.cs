/*
 * Runs maintenance and software-update jobs on vehicle devices over SSH: NTP script deployment, R5
 * and R1 install runs, state and modem checks, remote wakeup and stop, and one-off commands. Each
 * public batch method processes up to ten vehicles in parallel and blocks on a per-vehicle async
 * pipeline. The batch method reports success once the loop finishes, and per-vehicle failures are
 * mostly only logged. A pipeline checks the vehicle's IP, connects through
 * BuildAndConnectSshClient and sends every remote command through ExecuteSshCommandAsync. That
 * method turns key/value parameter lists into command objects via the network command factory. A
 * refused connection leads to a UDP wakeup plus scripts before work continues. Progress goes to
 * per-vehicle log files under _baseLogsDirectory, which the batch entry points set before their
 * loops. Install steps can reconnect, so the current SshClient is passed back through return
 * values.
 */
using Prireto.Common.Core;
using Prireto.Common.Core.Configuration;
using Prireto.Common.Core.Enums;
using Prireto.Common.Core.Extensions;
using Prireto.Common.Core.Utils;
using Prireto.Common.Network.Domain;
using Prireto.Common.Network.Interfaces;
using Prireto.Common.Network.Scp;
using Prireto.Common.Network.Ssh;
using Prireto.Common.Network.Utils;
using Prireto.Evnolia.Domain;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Mapping;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using System.Diagnostics;
using Polly;
using Polly.Fallback;
using Polly.Retry;
using Polly.Wrap;

namespace Prireto.Evnolia.Services.API.Services
{
    /// <summary>
    /// Settings are read once in the constructor and kept for the instance's lifetime. The only
    /// field written after construction is _baseLogsDirectory, which the batch entry points
    /// overwrite before starting their loops.
    /// </summary>
    public class VehicleDeviceServices : IVehicleDeviceServices
    {
        private readonly ISystemConfigurationServices _systemConfigurationServices;
        private readonly IVehicleServices _vehicleServices;
        private readonly INetworkCommandFactory _networkCommandFactory;
        /// <summary>
        /// Supplies the NTP server address passed to the NTP update script.
        /// </summary>
        private readonly OperatorInfoSettings _operatorInfoSettings;
        /// <summary>
        /// Supplies the single default username and password used for every vehicle connection.
        /// </summary>
        private readonly VehicleInfoSettings _vehicleInfoSettings;
        /// <summary>
        /// Drives the R5 pipeline: log directory, file list, prepare and install commands, source
        /// URL and timeouts. RunRemoteWakeupVehicles also uses its source URL and timeout.
        /// </summary>
        private readonly R5AutoRemoteUpdateSettings _r5AutoRemoteUpdateSettings;
        /// <summary>
        /// Built from the generic base settings section rather than a dedicated provider; see the
        /// constructor.
        /// </summary>
        private readonly R1AutoRemoteUpdateSettings _r1AutoRemoteUpdateSettings;
        private readonly ILogger<VehicleDeviceServices> _logger;
        /// <summary>
        /// Read from configuration when the field is initialised. The constructor then normalises
        /// it, so later concatenations such as _workingDirectory + "ntp" or + "device_ip_plan.csv"
        /// form valid paths.
        /// </summary>
        private readonly string _workingDirectory = ConfigurationHelper.Get().GetString("Application:WorkingDirectory");
        /// <summary>
        /// Root for per-vehicle log folders, combined with the vehicle id by GetVehicleDirectory.
        /// It is empty until one of the R5/R1 batch methods or DoCheckR1ModemStateAsync assigns it,
        /// so those methods must run before any helper that writes log files.
        /// </summary>
        private string _baseLogsDirectory = "";

        /// <summary>
        /// Resolves every settings object eagerly. A provider that throws here prevents the service
        /// from being created at all.
        /// </summary>
        public VehicleDeviceServices(
            ISystemConfigurationServices systemConfigurationServices,
            IVehicleServices vehicleServices,
            IOperatorInfoSettingsProvider operatorInfoSettingsProvider,
            IVehicleInfoSettingsProvider vehicleInfoSettingsProvider,
            IAutoRemoteUpdateBaseSettingsProvider autoRemoteUpdateBaseSettingsProvider,
            IR5AutoRemoteUpdateSettingsProvider r5AutoRemoteUpdateSettingsProvider,
            INetworkCommandFactory networkCommandFactory,
            ILoggerFactory loggerFactory)
        {
            _systemConfigurationServices = systemConfigurationServices;
            _vehicleServices = vehicleServices;
            _networkCommandFactory = networkCommandFactory;
            _operatorInfoSettings = operatorInfoSettingsProvider.Get();
            _vehicleInfoSettings = vehicleInfoSettingsProvider.Get();
            _r5AutoRemoteUpdateSettings = r5AutoRemoteUpdateSettingsProvider.Get();
            // The R1 settings come from the base provider under the "R1AutoRemoteUpdateSettings"
            // section name and are wrapped in the R1 settings type. If that section name changes,
            // the lookup will miss.
            _r1AutoRemoteUpdateSettings = new R1AutoRemoteUpdateSettings(autoRemoteUpdateBaseSettingsProvider.Get("R1AutoRemoteUpdateSettings"));
            // Adds a trailing delimiter, so a configured value like "work" becomes "work" plus the
            // platform delimiter before any file name is appended.
            _workingDirectory = FileHelper.EnsureTrailingDelimiter(_workingDirectory);
            _logger = loggerFactory.CreateLogger<VehicleDeviceServices>();
        }

        #region NTP Update

        /// <summary>
        /// Deploys and runs the NTP update script on each vehicle. Per-vehicle steps only log their
        /// failures, so the caller always gets Success(true) when the loop completes. There is no
        /// try/catch around the body, so an exception from any vehicle stops the loop and surfaces
        /// from Parallel.ForEach as an AggregateException.
        /// </summary>
        public Response<bool> UpdateNtpVehicles(IList<VehicleIp> vehicles)
        {
            // At most ten vehicles are processed at once. Each one holds a thread-pool thread for
            // its whole duration, because the body blocks on the async work.
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = 10 };
            Parallel.ForEach(vehicles, parallelOptions, (vehicle, state) =>
            {
                // Parallel.ForEach cannot await, so the async pipeline is run on the thread pool
                // and waited on synchronously. The iteration ends only when the vehicle is fully
                // done.
                Task.Run(async () => await DoUpdateNtpVehicleAsync(vehicle, state)).ConfigureAwait(false).GetAwaiter().GetResult();
            });

            return Response<bool>.Success(true);
        }

        /// <summary>
        /// The steps run in strict order: ping, SSH connect, upload and prepare the script, execute
        /// it. The first failing step logs an error and returns without throwing, so later steps
        /// never run on a half-prepared vehicle.
        /// </summary>
        private async Task DoUpdateNtpVehicleAsync(VehicleIp vehicle, ParallelLoopState state)
        {
            _logger.LogDebug("[NTP] -> Starting NTP update process for vehicle [{vehicleNo}] - [{ipAddress}] on [{executionTime}]",
                vehicle.VehicleId, vehicle.IpAddress, DateTime.UtcNow);
            // Failing the ping check avoids waiting on a full SSH connect timeout for an
            // unreachable host.
            var pingResponse = PingHelper.Execute(vehicle.IpAddress);
            if (!pingResponse.IsSuccess)
            {
                _logger.LogError("[NTP] -> Target Ping failed on [{targetHost}] - [{errorMessage}]", vehicle.IpAddress, pingResponse.Message);
                return;
            }

            // Credentials are the vehicle's IP plus the shared default account from
            // VehicleInfoSettings.
            var clientCredentials = BuildNetworkClientCredentials(vehicle);
            var clientResponse = BuildAndConnectSshClient(clientCredentials);
            if (!clientResponse.IsSuccess)
            {
                _logger.LogError("[NTP] -> SSH connection failed on [{targetHost}] - [{errorMessage}]", vehicle.IpAddress, clientResponse.Message);
                return;
            }
            var sshClient = clientResponse.Value;

            // The script is staged in /tmp on the vehicle, and the same directory is passed again
            // as the working directory when executing. The two calls must use matching paths.
            var preparationSteps = await PrepareNtpUpdateAsync(sshClient, vehicle, "/tmp");
            if (!preparationSteps.IsSuccess)
            {
                _logger.LogError("[NTP] -> Error on preparation steps - [{errorMessage}]", preparationSteps.Message);
                return;
            }

            // The result carries the script's captured output, because the execute call asks for
            // ReturnResult.
            var commandResult = await ExecuteNtpUpdateAsync(sshClient, vehicle, "/tmp");
            if (!commandResult.IsSuccess)
            {
                _logger.LogError("[NTP] -> Error on execution step - [{errorMessage}]", commandResult.Message);
                return;
            }
            _logger.LogDebug("[NTP] -> Executed NTP Update successfully - [{result}]", commandResult.Value.Message);

            _logger.LogDebug("[NTP] -> Finished NTP update process for vehicle [{vehicleNo}] - [{ipAddress}] on [{executionTime}]",
                vehicle.VehicleId, vehicle.IpAddress, DateTime.UtcNow);
        }

        /// <summary>
        /// Copies the local "ntp" folder under the working directory to workingDir on the vehicle
        /// over SCP, then normalises and marks the script executable over SSH. It returns Error on
        /// an upload failure or on any Error-level SSH response. Warning-level responses are
        /// tolerated.
        /// </summary>
        private async Task<Response<bool>> PrepareNtpUpdateAsync(
            SshClient sshClient,
            VehicleIp vehicle,
            string workingDir)
        {
            // The local source is the folder named "ntp" inside the configured working directory.
            // It must contain ntpupdate.sh, since the follow-up commands refer to that name in the
            // target directory.
            var ntpUploadPath = _workingDirectory + "ntp";
            ntpUploadPath = FileHelper.EnsureTrailingDelimiter(ntpUploadPath);

            // SCP opens its own connection from the vehicle credentials and does not use the
            // already-open sshClient.
            var uploadResponse = ExecuteScpCommand(vehicle, "UploadNtpUpdateScript", BuildScpCopyLocalFilesCommandParameters(ntpUploadPath, workingDir));

            if (!uploadResponse.IsSuccess)
            {
                return Response<bool>.Error(uploadResponse.Message);
            }

            // Stripping carriage returns lets a script saved with CRLF line endings run under the
            // shell. Without it, the shebang and each line would end in a stray \r. chmod then
            // allows ./ntpupdate.sh to be executed directly.
            var commands = new Dictionary<string, string>
            {
                { "Format NTP Update Script", "sed -i 's/\\r//' ./ntpupdate.sh" },
                { "Grant NTP Update Script Permission", "chmod +x ./ntpupdate.sh" }
            };

            foreach (var (commandName, command) in commands)
            {
                var response = await ExecuteSshCommandAsync(sshClient, vehicle, commandName, BuildSshRunShellCmdAndWaitCommandParameters(command, "", false, workingDir));

                // Only a failed response whose level is Error aborts. A failure that
                // ExecuteSshCommandAsync reports as Warning (it carried a message) lets the next
                // command run.
                if (response is { IsSuccess: false } and { ResponseLevel: ResponseLevel.Error })
                {
                    return Response<bool>.Error(response.Message);
                }
            }

            return Response<bool>.Success(true);
        }

        /// <summary>
        /// Runs the uploaded script with the operator's NTP address and the master config path as
        /// its two arguments. Only Error-level responses become errors; Warnings are returned as
        /// Success with the command output.
        /// </summary>
        private async Task<Response<NetworkCommandResponse>> ExecuteNtpUpdateAsync(
            SshClient sshClient,
            VehicleIp vehicle,
            string workingDir)
        {
            // The relative "./ntpupdate.sh" resolves only because workingDir is passed as the
            // command's working directory below.
            var executionCommand = $"./ntpupdate.sh {_operatorInfoSettings.NtpAddress} /opt/mnp/config/.masterConfig.xml";
            var executionResponse = await ExecuteSshCommandAsync(sshClient, vehicle, "ExecuteNtpUpdateScript",
                    BuildSshRunShellCmdAndWaitCommandParameters(executionCommand, "", true, workingDir));

            // An Error here means the command could not be built or ended with no message
            // (reported as "Error timeout"). A failure that has a message is passed through as
            // success with its value.
            return executionResponse is { IsSuccess: false } and { ResponseLevel: ResponseLevel.Error }
                ? Response<NetworkCommandResponse>.Error(executionResponse.Message)
                : Response<NetworkCommandResponse>.Success(executionResponse.Value);
        }

        #endregion NTP Update

        #region MNPX R5 Update

        /// <summary>
        /// Runs the full R5 install pipeline for each vehicle. Every exception thrown by the
        /// per-vehicle pipeline, including the TimeoutExceptions from ThrowIfError, is caught and
        /// logged per vehicle, so one bad vehicle does not stop the rest. The method returns
        /// Success(true) once the loop ends.
        /// </summary>
        public Response<bool> AutomaticMnpxR5RemoteUpdateVehicles(IList<VehicleIp> vehicles)
        {
            // Must be set before the loop, because every log-writing helper in the R5 pipeline
            // builds its paths from this field.
            _baseLogsDirectory = FileHelper.EnsureTrailingDelimiter(_r5AutoRemoteUpdateSettings.LogsDirectory);
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = 10 };
            Parallel.ForEach(vehicles, parallelOptions, vehicle =>
            {
                try
                {
                    // Blocks the parallel worker until the vehicle's pipeline has finished,
                    // including any wakeup and reconnect waits, which can run for many minutes.
                    Task.Run(async () => await DoAutomaticMnpxR5RemoteUpdateVehicleAsync(vehicle)).ConfigureAwait(false).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    // The exception message is logged twice on purpose of context: once as the
                    // exception and once as a structured property.
                    _logger.LogError(e, "R5 Update for vehicle [{vehicle}] and IP Address [{ipAddress}] is failed. Message: [{message}]", vehicle.VehicleId, vehicle.IpAddress, e.Message);
                }
            });

            return Response<bool>.Success(true);
        }

        /// <summary>
        /// Runs only the R5 modem check per vehicle, waking the vehicle first when its SSH port
        /// refuses connections. Logs go under the R5 log directory, and per-vehicle exceptions are
        /// caught and logged.
        /// </summary>
        public Response<bool> CheckR5StateVehicles(IList<VehicleIp> vehicles)
        {
            _baseLogsDirectory = FileHelper.EnsureTrailingDelimiter(_r5AutoRemoteUpdateSettings.LogsDirectory);
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = 10 };
            Parallel.ForEach(vehicles, parallelOptions, vehicle =>
            {
                try
                {
                    Task.Run(async () => await DoCheckR5StateVehicleAsync(vehicle)).ConfigureAwait(false).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "R5 check for vehicle [{vehicle}] and IP Address [{ipAddress}] is failed. Message: [{message}]", vehicle.VehicleId, vehicle.IpAddress, e.Message);
                }
            });

            return Response<bool>.Success(true);
        }

        /// <summary>
        /// Runs the R1 state diagnostics per vehicle without any wakeup step. Logs go under the R1
        /// log directory.
        /// </summary>
        public Response<bool> CheckR1StateVehicles(IList<VehicleIp> vehicles)
        {
            _baseLogsDirectory = FileHelper.EnsureTrailingDelimiter(_r1AutoRemoteUpdateSettings.LogsDirectory);
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = 10 };
            Parallel.ForEach(vehicles, parallelOptions, vehicle =>
            {
                try
                {
                    Task.Run(async () => await DoCheckR1StateVehicleAsync(vehicle)).ConfigureAwait(false).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "R1 check for vehicle [{vehicle}] and IP Address [{ipAddress}] is failed. Message: [{message}]", vehicle.VehicleId, vehicle.IpAddress, e.Message);
                }
            });

            return Response<bool>.Success(true);
        }

        /// <summary>
        /// Runs the R1 install pipeline per vehicle. It mirrors the R5 batch method but uses the R1
        /// log directory and settings.
        /// </summary>
        public Response<bool> AutomaticMnpxR1RemoteUpdateVehicles(IList<VehicleIp> vehicles)
        {
            _baseLogsDirectory = FileHelper.EnsureTrailingDelimiter(_r1AutoRemoteUpdateSettings.LogsDirectory);
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = 10 };
            Parallel.ForEach(vehicles, parallelOptions, vehicle =>
            {
                try
                {
                    Task.Run(async () => await DoAutomaticMnpxR1RemoteUpdateVehicleAsync(vehicle)).ConfigureAwait(false).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "R1 Update for vehicle [{vehicle}] and IP Address [{ipAddress}] is failed. Message: [{message}]", vehicle.VehicleId, vehicle.IpAddress, e.Message);
                }
            });

            return Response<bool>.Success(true);
        }

        /// <summary>
        /// Triggers the wakeup sequence for each vehicle using the R5 source URL and timeout,
        /// whatever the device type. The returned Response is discarded and there is no try/catch,
        /// so failures show only in the logs and exceptions end the loop.
        /// </summary>
        public Response<bool> RunRemoteWakeupVehicles(IList<VehicleIp> vehicles)
        {
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = 10 };
            Parallel.ForEach(vehicles, parallelOptions, vehicle =>
            {
                // A failed wakeup is not checked here. RunRemoteWakeupAsync has already retried
                // and logged before returning Error.
                Task.Run(async () => await RunRemoteWakeupAsync(vehicle, _r5AutoRemoteUpdateSettings.BaseSourceUrl, _r5AutoRemoteUpdateSettings.CommandTimeoutSeconds)).ConfigureAwait(false).GetAwaiter().GetResult();
            });

            return Response<bool>.Success(true);
        }

        /// <summary>
        /// Connects to each vehicle and sends the end-of-wakeup publish command. Vehicles that
        /// cannot be connected are logged and skipped.
        /// </summary>
        public Response<bool> StopRemoteWakeupVehicles(IList<VehicleIp> vehicles)
        {
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = 10 };
            Parallel.ForEach(vehicles, parallelOptions, vehicle =>
            {
                var clientCredentials = BuildNetworkClientCredentials(vehicle);
                var clientResponse = BuildAndConnectSshClient(clientCredentials);
                if (!clientResponse.IsSuccess)
                {
                    _logger.LogError("Stop wakeup for vehicle [{vehicle}] and IP Address [{ipAddress}] is failed. Message: [{message}]", vehicle.VehicleId, vehicle.IpAddress, clientResponse.Message);
                    return;
                }

                // The client is disposed when the iteration ends, after the stop command has
                // completed synchronously.
                using var sshClient = clientResponse.Value;
                Task.Run(async () => await StopRemoteWakeupAsync(sshClient, vehicle, "")).ConfigureAwait(false).GetAwaiter().GetResult();
            });

            return Response<bool>.Success(true);
        }

        /// <summary>
        /// Runs an arbitrary shell command on one vehicle and returns its output. The output is
        /// also appended to a per-vehicle file in the working directory. Connection failures are
        /// returned as Error rather than thrown.
        /// </summary>
        public async Task<Response<NetworkCommandResponse>> ExecuteRemoteCommandAsync(VehicleIp vehicle, string command)
        {
            var clientCredentials = BuildNetworkClientCredentials(vehicle);
            var clientResponse = BuildAndConnectSshClient(clientCredentials);
            if (!clientResponse.IsSuccess)
            {
                return Response<NetworkCommandResponse>.Error(clientResponse.Message);
            }

            using var sshClient = clientResponse.Value;

            try
            {
                // The file name embeds the vehicle id, for example "remote_cmd_V1.log" for id
                // "V1", so repeated calls for the same vehicle append to one file.
                var filePath = _workingDirectory + "remote_cmd_" + vehicle.VehicleId + ".log";
                var commandParameters = BuildSshRunShellCmdAndWaitCommandParameters(command, filePath, true, "");
                return await ExecuteSshCommandAsync(sshClient, vehicle, "ExecuteRemoteCommand", commandParameters);
            }
            finally
            {
                // Disconnect runs even when the command throws. The using declaration then
                // disposes the client after the finally block.
                sshClient.Disconnect();
            }
        }

        /// <summary>
        /// The R5 install pipeline for one vehicle: validate the IP, connect, wake if needed,
        /// pre-check, install, post-check, stop wakeup if it was started. Every failure is thrown
        /// as an exception for the batch loop to log. The vehicle's connection state at the first
        /// connect decides whether wakeup, reconnect-with-wakeup and stop steps run.
        /// </summary>
        private async Task DoAutomaticMnpxR5RemoteUpdateVehicleAsync(VehicleIp vehicle)
        {
            _logger.LogDebug("Starting MNPX R5 Automatic Remote Update [{version}] process for vehicle [{vehicleNo}] - [{ipAddress}] on [{executionTime}]",
                _r5AutoRemoteUpdateSettings.Version, vehicle.VehicleId, vehicle.IpAddress, DateTime.UtcNow);

            // The stored-IP check only happens when the lookup succeeds and returns the same
            // vehicle number. A failed lookup skips the check instead of failing the vehicle.
            var vehicleResponse = await _vehicleServices.GetVehicleByIdAsync(vehicle.VehicleId);
            if (vehicleResponse.IsSuccess)
            {
                var vehicleData = vehicleResponse.Value;
                if (vehicleData.VehicleNo == vehicle.VehicleId && vehicleData.R5IPAddress != vehicle.IpAddress)
                {
                    _logger.LogError("IP Address [{ipAddress}] is not match with R5 IP Address in database", vehicle.IpAddress);
                    throw new Exception("IP Address [" + vehicle.IpAddress + "] is not match with R5 IP Address in database");
                }
            }

            // Format validation comes after the database comparison, so a mismatching but
            // well-formed address is rejected by the earlier check first.
            if (!vehicle.IpAddress.IsValidIpAddress())
            {
                _logger.LogError("IP Address [{ipAddress}] is not valid", vehicle.IpAddress);
                throw new Exception("IP Address [" + vehicle.IpAddress + "] is not valid");
            }

            // Skip the vehicle if still online
            var clientCredentials = BuildNetworkClientCredentials(vehicle);
            // The response level encodes the vehicle state: Ok means connected, Info means the
            // connection was refused, and Error covers every other connect failure.
            var checkStateResponse = BuildAndConnectSshClient(clientCredentials);
            switch (checkStateResponse.ResponseLevel)
            {
                case ResponseLevel.Error:
                    throw new Exception(checkStateResponse.Message);

                // With OnlySleepVehicle set, a vehicle that accepts SSH right away is left
                // untouched. Without it, connected vehicles fall through to the default branch and
                // are updated without wakeup.
                case ResponseLevel.Ok when _r5AutoRemoteUpdateSettings.OnlySleepVehicle:
                    _logger.LogDebug("Vehicle [{vehicleId}] with IP [{ipAddress}] is still online. Will skip this", vehicle.VehicleId, vehicle.IpAddress);
                    break;

                // Reached for an Info response (connection refused), or for Ok when
                // OnlySleepVehicle is off.
                default:
                    // Start wakeup from sleep
                    var sshClient = checkStateResponse.Value;
                    // A refused connection is taken as needing wakeup. After the wakeup sequence
                    // succeeds, a fresh client replaces the unconnected one from the first
                    // attempt.
                    if (checkStateResponse.ResponseLevel != ResponseLevel.Ok)
                    {
                        var wakeupR5Response = await RunRemoteWakeupAsync(vehicle, _r5AutoRemoteUpdateSettings.BaseSourceUrl, _r5AutoRemoteUpdateSettings.CommandTimeoutSeconds);
                        if (!wakeupR5Response.IsSuccess)
                        {
                            throw new Exception(wakeupR5Response.Message);
                        }

                        var clientResponse = BuildAndConnectSshClient(clientCredentials);
                        if (!clientResponse.IsSuccess)
                        {
                            throw new Exception(clientResponse.Message);
                        }

                        sshClient = clientResponse.Value;
                    }

                    // Writes pre_execute.log before anything changes, so the state can be compared
                    // with the post-install check.
                    await CheckR5StateAsync(sshClient, vehicle, "pre");

                    // Run install and do not stop
                    var r5ExecuteResponse = await ExecuteR5Async(sshClient, vehicle, checkStateResponse.ResponseLevel != ResponseLevel.Ok);
                    // needsWakeup is true only when the first connect was refused. This makes
                    // mid-install reconnects repeat the wakeup for vehicles that were asleep.
                    if (!r5ExecuteResponse.IsSuccess)
                    {
                        throw new Exception(r5ExecuteResponse.Message);
                    }
                    // The install may have reconnected, so the returned client replaces the local
                    // one before the post-check and disconnect.
                    sshClient = r5ExecuteResponse.Value;

                    await CheckR5StateAsync(sshClient, vehicle, "post");

                    // The stop command is sent only to vehicles this run woke up. Vehicles that
                    // were already online are not reset.
                    if (checkStateResponse.ResponseLevel != ResponseLevel.Ok)
                    {
                        await StopRemoteWakeupAsync(sshClient, vehicle, "");
                    }
                    sshClient.Disconnect();
                    break;
            }

            _logger.LogDebug("Finished MNPX R5 Automatic Remote Update [{version}] process for vehicle [{vehicleNo}] - [{ipAddress}] on [{executionTime}]",
                _r5AutoRemoteUpdateSettings.Version, vehicle.VehicleId, vehicle.IpAddress, DateTime.UtcNow);
        }

        /// <summary>
        /// Runs the modem check for one R5 vehicle with the same IP validation and wakeup logic as
        /// the install pipeline. On an Ok connection with OnlySleepVehicle set, the check runs
        /// directly on the existing client.
        /// </summary>
        private async Task DoCheckR5StateVehicleAsync(VehicleIp vehicle)
        {
            _logger.LogDebug("Starting DoCheckR5StateVehicleAsync");

            var vehicleResponse = await _vehicleServices.GetVehicleByIdAsync(vehicle.VehicleId);
            if (vehicleResponse.IsSuccess)
            {
                var vehicleData = vehicleResponse.Value;
                if (vehicleData.VehicleNo == vehicle.VehicleId && vehicleData.R5IPAddress != vehicle.IpAddress)
                {
                    _logger.LogError("IP Address [{ipAddress}] is not match with R5 IP Address in database", vehicle.IpAddress);
                    throw new Exception("IP Address [" + vehicle.IpAddress + "] is not match with R5 IP Address in database");
                }
            }

            if (!vehicle.IpAddress.IsValidIpAddress())
            {
                _logger.LogError("IP Address [{ipAddress}] is not valid", vehicle.IpAddress);
                throw new Exception("IP Address [" + vehicle.IpAddress + "] is not valid");
            }

            var clientCredentials = BuildNetworkClientCredentials(vehicle);
            var checkStateResponse = BuildAndConnectSshClient(clientCredentials);
            // Taken before the switch, so the Ok branch can use it directly. For Error the value
            // is not used, because that case throws.
            var sshClient = checkStateResponse.Value;
            switch (checkStateResponse.ResponseLevel)
            {
                case ResponseLevel.Error:
                    throw new Exception(checkStateResponse.Message);

                // Unlike the install pipeline, an already-online vehicle is checked rather than
                // skipped under OnlySleepVehicle.
                case ResponseLevel.Ok when _r5AutoRemoteUpdateSettings.OnlySleepVehicle:
                    await CheckR5ModemStateAsync(sshClient, vehicle);
                    break;

                // Covers refused connections, which are woken and reconnected first, and Ok
                // connections when OnlySleepVehicle is off.
                default:
                    // Start wakeup from sleep
                    if (checkStateResponse.ResponseLevel != ResponseLevel.Ok)
                    {
                        var wakeupR5Response = await RunRemoteWakeupAsync(vehicle, _r5AutoRemoteUpdateSettings.BaseSourceUrl, _r5AutoRemoteUpdateSettings.CommandTimeoutSeconds);
                        if (!wakeupR5Response.IsSuccess)
                        {
                            throw new Exception(wakeupR5Response.Message);
                        }

                        var clientResponse = BuildAndConnectSshClient(clientCredentials);
                        if (!clientResponse.IsSuccess)
                        {
                            throw new Exception(clientResponse.Message);
                        }

                        sshClient = clientResponse.Value;
                    }

                    await CheckR5ModemStateAsync(sshClient, vehicle);

                    if (checkStateResponse.ResponseLevel != ResponseLevel.Ok)
                    {
                        await StopRemoteWakeupAsync(sshClient, vehicle, "");
                    }
                    sshClient.Disconnect();
                    break;
            }

            _logger.LogDebug("Finished DoCheckR5StateVehicleAsync");
        }

        /// <summary>
        /// Writes R5_flash_modem_execute.log in the vehicle folder, replacing any earlier copy. It
        /// runs the single modem AT query and appends the duration. A command that ends at Error
        /// level throws before the finish line is written.
        /// </summary>
        private async Task CheckR5ModemStateAsync(
            SshClient sshClient,
            VehicleIp vehicle)
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();

            // Uses a fixed file name, so each run replaces the previous result for that vehicle.
            var fileName = "R5_flash_modem_execute.log";
            var filePath = GetVehicleDirectory(_baseLogsDirectory, vehicle.VehicleId) + fileName;
            FileHelper.DeleteFile(filePath);
            await WriteFileAsync("Start flash_modem_execute checking." + Environment.NewLine, filePath);

            // The modem device is looked up on the vehicle from the network.private UCI entry. The
            // R1 variant reads network.internet instead.
            var commands = new List<KeyValuePair<string, string>>
            {
                // AT Commands
                new KeyValuePair<string, string>("AT check flash modem",
                    "mmcli -m $(uci get network.private.device) --command=\"AT+QPRTPARA=4\""),
            };

            await RunAndPrintCheckMnpxCommandsAsync(commands, sshClient, vehicle, filePath);

            stopwatch.Stop();
            await WriteFileAsync($"Finish flash_modem_execute checking. Duration {stopwatch.Elapsed.Seconds} second." + Environment.NewLine, filePath);
        }

        /// <summary>
        /// Public single-vehicle R1 modem check. It sets _baseLogsDirectory itself because no batch
        /// wrapper calls it. There is no wakeup path, and any connect failure is thrown.
        /// </summary>
        public async Task DoCheckR1ModemStateAsync(VehicleIp vehicle)
        {
            _logger.LogDebug("Starting MNPX R1 DoCheckR1ModemStateAsync");
            // Assigned here because this method can be called directly. Without it,
            // GetVehicleDirectory would use whatever directory the last batch call set.
            _baseLogsDirectory = FileHelper.EnsureTrailingDelimiter(_r1AutoRemoteUpdateSettings.LogsDirectory);

            var vehicleResponse = await _vehicleServices.GetVehicleByIdAsync(vehicle.VehicleId);
            if (vehicleResponse.IsSuccess)
            {
                var vehicleData = vehicleResponse.Value;
                if (vehicleData.VehicleNo == vehicle.VehicleId && vehicleData.R1IPAddress != vehicle.IpAddress)
                {
                    _logger.LogError("IP Address [{ipAddress}] is not match with R1 IP Address in database", vehicle.IpAddress);
                    throw new Exception("IP Address [" + vehicle.IpAddress + "] is not match with R1 IP Address in database");
                }
            }

            if (!vehicle.IpAddress.IsValidIpAddress())
            {
                _logger.LogError("IP Address [{ipAddress}] is not valid", vehicle.IpAddress);
                throw new Exception("IP Address [" + vehicle.IpAddress + "] is not valid");
            }

            var clientCredentials = BuildNetworkClientCredentials(vehicle);
            // Any non-success connect, including a refused one, ends the check with an exception.
            var clientResponse = BuildAndConnectSshClient(clientCredentials);
            if (!clientResponse.IsSuccess)
            {
                throw new Exception(clientResponse.Message);
            }

            var sshClient = clientResponse.Value;
            await CheckR1ModemStateAsync(sshClient, vehicle);
            sshClient.Disconnect();

            _logger.LogDebug("Finished MNPX R1 DoCheckR1ModemStateAsync");
        }

        /// <summary>
        /// Same as the R5 modem check but writes R1_flash_modem_execute.log and reads the modem
        /// device from the network.internet UCI entry.
        /// </summary>
        private async Task CheckR1ModemStateAsync(
            SshClient sshClient,
            VehicleIp vehicle)
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();

            var fileName = "R1_flash_modem_execute.log";
            var filePath = GetVehicleDirectory(_baseLogsDirectory, vehicle.VehicleId) + fileName;
            FileHelper.DeleteFile(filePath);
            await WriteFileAsync("Start flash_modem_execute checking." + Environment.NewLine, filePath);

            // The UCI key differs from the R5 check; the AT command is the same.
            var commands = new List<KeyValuePair<string, string>>
            {
                // AT Commands
                new KeyValuePair<string, string>("AT check flash modem",
                    "mmcli -m $(uci get network.internet.device) --command=\"AT+QPRTPARA=4\""),
            };

            await RunAndPrintCheckMnpxCommandsAsync(commands, sshClient, vehicle, filePath);

            stopwatch.Stop();
            await WriteFileAsync($"Finish flash_modem_execute checking. Duration {stopwatch.Elapsed.Seconds} second." + Environment.NewLine, filePath);
        }

        /// <summary>
        /// Runs the R1 diagnostics once for one vehicle after the same stored-IP and format checks.
        /// An empty checking type makes the output go to execute.log.
        /// </summary>
        private async Task DoCheckR1StateVehicleAsync(VehicleIp vehicle)
        {
            _logger.LogDebug("Starting MNPX R1 DoCheckR1StateVehicleAsync");

            var vehicleResponse = await _vehicleServices.GetVehicleByIdAsync(vehicle.VehicleId);
            if (vehicleResponse.IsSuccess)
            {
                var vehicleData = vehicleResponse.Value;
                if (vehicleData.VehicleNo == vehicle.VehicleId && vehicleData.R1IPAddress != vehicle.IpAddress)
                {
                    _logger.LogError("IP Address [{ipAddress}] is not match with R1 IP Address in database", vehicle.IpAddress);
                    throw new Exception("IP Address [" + vehicle.IpAddress + "] is not match with R1 IP Address in database");
                }
            }

            if (!vehicle.IpAddress.IsValidIpAddress())
            {
                _logger.LogError("IP Address [{ipAddress}] is not valid", vehicle.IpAddress);
                throw new Exception("IP Address [" + vehicle.IpAddress + "] is not valid");
            }

            var clientCredentials = BuildNetworkClientCredentials(vehicle);
            var clientResponse = BuildAndConnectSshClient(clientCredentials);
            if (!clientResponse.IsSuccess)
            {
                throw new Exception(clientResponse.Message);
            }

            var sshClient = clientResponse.Value;
            // The empty checking type makes CheckR1StateAsync write to execute.log, the same name
            // the install run uses. A standalone check therefore replaces the last install log for
            // that vehicle.
            await CheckR1StateAsync(sshClient, vehicle, "");
            sshClient.Disconnect();

            _logger.LogDebug("Finished MNPX R1 DoCheckR1StateVehicleAsync");
        }

        /// <summary>
        /// The R1 install pipeline for one vehicle: the same validation as R5, but no wakeup
        /// handling. Connect failures are thrown directly, and reconnects during install never wake
        /// the vehicle.
        /// </summary>
        private async Task DoAutomaticMnpxR1RemoteUpdateVehicleAsync(VehicleIp vehicle)
        {
            _logger.LogDebug("Starting MNPX R1 Automatic Remote Update [{version}] process for vehicle [{vehicleNo}] - [{ipAddress}] on [{executionTime}]",
                _r1AutoRemoteUpdateSettings.Version, vehicle.VehicleId, vehicle.IpAddress, DateTime.UtcNow);

            var vehicleResponse = await _vehicleServices.GetVehicleByIdAsync(vehicle.VehicleId);
            if (vehicleResponse.IsSuccess)
            {
                var vehicleData = vehicleResponse.Value;
                if (vehicleData.VehicleNo == vehicle.VehicleId && vehicleData.R1IPAddress != vehicle.IpAddress)
                {
                    _logger.LogError("IP Address [{ipAddress}] is not match with R1 IP Address in database", vehicle.IpAddress);
                    throw new Exception("IP Address [" + vehicle.IpAddress + "] is not match with R1 IP Address in database");
                }
            }

            if (!vehicle.IpAddress.IsValidIpAddress())
            {
                _logger.LogError("IP Address [{ipAddress}] is not valid", vehicle.IpAddress);
                throw new Exception("IP Address [" + vehicle.IpAddress + "] is not valid");
            }

            var clientCredentials = BuildNetworkClientCredentials(vehicle);
            var clientResponse = BuildAndConnectSshClient(clientCredentials);
            if (!clientResponse.IsSuccess)
            {
                throw new Exception(clientResponse.Message);
            }

            // The pre-install check writes pre_execute.log using this first client.
            var sshClient = clientResponse.Value;
            // Check R1 state before
            await CheckR1StateAsync(sshClient, vehicle, "pre");

            //Run install and do not stop
            var executionResponse = await ExecuteR1Async(sshClient, vehicle);
            // An Error from ExecuteR1Async is rethrown so the batch loop logs it. The post-check
            // is then skipped.
            if (!executionResponse.IsSuccess)
            {
                throw new Exception(executionResponse.Message);
            }
            // The install may have reconnected; the post-check and disconnect must use the latest
            // client.
            sshClient = executionResponse.Value;

            // Check R1 state after
            await CheckR1StateAsync(sshClient, vehicle, "post");
            sshClient.Disconnect();

            _logger.LogDebug("Finished MNPX R1 Automatic Remote Update [{version}] process for vehicle [{vehicleNo}] - [{ipAddress}] on [{executionTime}]",
                _r1AutoRemoteUpdateSettings.Version, vehicle.VehicleId, vehicle.IpAddress, DateTime.UtcNow);
        }

        /// <summary>
        /// Gates the R5 install on three checks (IP plan, MCU version, bus IDs), then downloads and
        /// prepares files, runs the install commands and confirms the naming migration. The first
        /// failed gate returns Error, and nothing after it runs. Some steps throw instead, via
        /// ThrowIfError. On success the returned client is the one active after any reconnects.
        /// </summary>
        private async Task<Response<SshClient>> ExecuteR5Async(
            SshClient sshClient,
            VehicleIp vehicle,
            bool needsWakeup)
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();

            // execute.log is deleted first, so each run starts a fresh file that every later step
            // appends to.
            var filePath = GetVehicleDirectory(_baseLogsDirectory, vehicle.VehicleId) + "execute.log";
            FileHelper.DeleteFile(filePath);

            await WriteFileAsync("Checking IP Plan." + Environment.NewLine, filePath);
            // A plan check that finishes with Value false ends the run as well. The missing
            // addresses have already been written to the log as warnings.
            var ipPlanResponse = await CheckIpPlanAsync("R5", sshClient, vehicle, filePath);
            if (!ipPlanResponse.IsSuccess || !ipPlanResponse.Value)
            {
                return Response<SshClient>.Error(ipPlanResponse.Message);
            }
            await WriteFileAsync("Finished checking IP Plan. " + Environment.NewLine, filePath);

            await WriteFileAsync("Checking MCU version." + Environment.NewLine, filePath);
            // The pre-install flag selects the shorter expected version string.
            var mcuResponse = await CheckMcuVersionAsync(sshClient, vehicle, filePath, true, "R5");
            if (!mcuResponse.IsSuccess || !mcuResponse.Value)
            {
                return Response<SshClient>.Error(mcuResponse.Message);
            }
            await WriteFileAsync("Finished checking MCU version. " + Environment.NewLine, filePath);

            await WriteFileAsync("Checking bus ID." + Environment.NewLine, filePath);
            // The bus ID check runs only for R5; the R1 pipeline has no equivalent step.
            var busIdResponse = await CheckBusIdAsync(sshClient, vehicle, filePath);
            if (!busIdResponse.IsSuccess)
            {
                return Response<SshClient>.Error(busIdResponse.Message);
            }
            await WriteFileAsync("Finished checking bus ID. " + Environment.NewLine, filePath);

            await WriteFileAsync($"Start install TWS R5 {_r5AutoRemoteUpdateSettings.Version}." + Environment.NewLine, filePath);

            // Download failures or Error-level prepare commands throw rather than return, so they
            // skip the remaining gates and reach the batch catch.
            var preInstallResponse = await PrepareAutomaticMnpxRemoteUpdateAsync(sshClient, vehicle, filePath, _r5AutoRemoteUpdateSettings.FileNames, _r5AutoRemoteUpdateSettings.PrepareCommands, _r5AutoRemoteUpdateSettings.BaseSourceUrl, _r5AutoRemoteUpdateSettings.CommandTimeoutSeconds);
            if (!preInstallResponse.IsSuccess)
            {
                return Response<SshClient>.Error(preInstallResponse.Message);
            }

            // needsWakeup is forwarded so that reconnects inside the install commands can repeat
            // the wakeup sequence.
            var runInstallResponse = await RunAutomaticMnpxRemoteUpdateAsync(sshClient, vehicle, _r5AutoRemoteUpdateSettings, needsWakeup);
            if (!runInstallResponse.IsSuccess)
            {
                return Response<SshClient>.Error(runInstallResponse.Message);
            }
            sshClient = runInstallResponse.Value;

            // Runs on the client returned by the install, which may be a reconnected one.
            var namingMigrationResponse = await CheckNamingMigrationAsync(sshClient, vehicle, filePath);
            if (!namingMigrationResponse.IsSuccess)
            {
                return Response<SshClient>.Error(namingMigrationResponse.Message);
            }

            stopwatch.Stop();
            await WriteFileAsync($"Finish install TWS R5 {_r5AutoRemoteUpdateSettings.Version}. Duration {stopwatch.Elapsed.Minutes} minute." + Environment.NewLine, filePath);
            return Response<SshClient>.Success(sshClient);
        }

        /// <summary>
        /// R1 counterpart of ExecuteR5Async. It has no bus ID or naming migration step, uses
        /// PrepareR1Async, and never wakes the vehicle on reconnect.
        /// </summary>
        private async Task<Response<SshClient>> ExecuteR1Async(
            SshClient sshClient,
            VehicleIp vehicle)
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();

            var filePath = GetVehicleDirectory(_baseLogsDirectory, vehicle.VehicleId) + "execute.log";
            FileHelper.DeleteFile(filePath);

            await WriteFileAsync("Checking IP Plan." + Environment.NewLine, filePath);
            var ipPlanResponse = await CheckIpPlanAsync("R1", sshClient, vehicle, filePath);
            if (!ipPlanResponse.IsSuccess || !ipPlanResponse.Value)
            {
                return Response<SshClient>.Error(ipPlanResponse.Message);
            }
            await WriteFileAsync("Finished checking IP Plan. " + Environment.NewLine, filePath);

            await WriteFileAsync("Checking MCU version." + Environment.NewLine, filePath);
            var mcuResponse = await CheckMcuVersionAsync(sshClient, vehicle, filePath, true, "R1");
            if (!mcuResponse.IsSuccess || !mcuResponse.Value)
            {
                return Response<SshClient>.Error(mcuResponse.Message);
            }
            await WriteFileAsync("Finished checking MCU version. " + Environment.NewLine, filePath);

            await WriteFileAsync($"Start install TWS R1 {_r1AutoRemoteUpdateSettings.Version}." + Environment.NewLine, filePath);

            var preInstallResponse = await PrepareR1Async(sshClient, vehicle, filePath);
            if (!preInstallResponse.IsSuccess)
            {
                return Response<SshClient>.Error(preInstallResponse.Message);
            }

            // needsWakeup is fixed to false, so the install's base source URL is not passed along
            // and ReconnectSsh only retries the connection.
            var runInstallResponse = await RunAutomaticMnpxRemoteUpdateAsync(sshClient, vehicle, _r1AutoRemoteUpdateSettings, false);
            if (!runInstallResponse.IsSuccess)
            {
                return Response<SshClient>.Error(runInstallResponse.Message);
            }
            sshClient = runInstallResponse.Value;

            stopwatch.Stop();
            await WriteFileAsync($"Finish install TWS R1 {_r1AutoRemoteUpdateSettings.Version}. Duration {stopwatch.Elapsed.Minutes} minute." + Environment.NewLine, filePath);
            return Response<SshClient>.Success(sshClient);
        }

        /// <summary>
        /// Runs a fixed set of read-only diagnostics (disk, date, bus id line, autodel entries,
        /// camera config, modem AT query). The output goes to a log named after checkingType. Any
        /// command ending at Error level throws and skips the remaining commands.
        /// </summary>
        private async Task CheckR5StateAsync(
            SshClient sshClient,
            VehicleIp vehicle,
            string checkingType)
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();

            // Example: "pre" gives pre_execute.log, "post" gives post_execute.log, and an empty
            // string gives execute.log.
            var fileName = !string.IsNullOrEmpty(checkingType) ? $"{checkingType}_execute.log" : "execute.log";
            var filePath = GetVehicleDirectory(_baseLogsDirectory, vehicle.VehicleId) + fileName;
            FileHelper.DeleteFile(filePath);
            await WriteFileAsync("Start " + checkingType + "-execute checking." + Environment.NewLine, filePath);
            _logger.LogDebug("Checking {checkingType} installing update", checkingType);

            // Commands run in list order on one connection, each with a 60-second timeout set by
            // RunAndPrintCheckMnpxCommandsAsync.
            var commands = new List<KeyValuePair<string, string>>
            {
                // Linux Commands
                new KeyValuePair<string, string>("Check SSD usage",
                    "df -h"),
                new KeyValuePair<string, string>("Check NTP date",
                    "date"),
                new KeyValuePair<string, string>("Check Bus ID",
                    "cat /opt/mnp/config/.masterConfig.xml | grep bus_id"),
                new KeyValuePair<string, string>("Check auto del",
                    "cat /etc/init.d/autodel | grep \"#<autodel_rm*\""),
                new KeyValuePair<string, string>("Check IP Cam config",
                    "cat /opt/mnp/config/ipcamConfig.json"),

                // AT Commands
                new KeyValuePair<string, string>("AT check flash modem",
                    "mmcli -m $(uci get network.private.device) --command=\"AT+QPRTPARA=4\""),
            };

            await RunAndPrintCheckMnpxCommandsAsync(commands, sshClient, vehicle, filePath);

            stopwatch.Stop();
            _logger.LogDebug("Finish {checkType}-execute checking", checkingType);
            await WriteFileAsync($"Finish {checkingType}-execute checking. Duration {stopwatch.Elapsed.Seconds} second." + Environment.NewLine, filePath);
        }

        /// <summary>
        /// R1 counterpart of CheckR5StateAsync with a different diagnostic list. The file naming
        /// and error behaviour are the same.
        /// </summary>
        private async Task CheckR1StateAsync(
            SshClient sshClient,
            VehicleIp vehicle,
            string checkingType)
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();

            var fileName = !string.IsNullOrEmpty(checkingType) ? $"{checkingType}_execute.log" : "execute.log";
            var filePath = GetVehicleDirectory(_baseLogsDirectory, vehicle.VehicleId) + fileName;
            FileHelper.DeleteFile(filePath);
            await WriteFileAsync("Start " + checkingType + "-execute checking." + Environment.NewLine, filePath);
            _logger.LogDebug("Checking {checkingType} installing update", checkingType);

            // The AT query here reads the modem from network.private, while CheckR1ModemStateAsync
            // uses network.internet.
            var commands = new List<KeyValuePair<string, string>>
            {
                // Linux Commands
                new KeyValuePair<string, string>("Check Status",
                    "ndsctl status"), // nodogsplash
                new KeyValuePair<string, string>("Check OpenNDS Config",
                    "ubus call uci get '{\"config\":\"opennds\"}'"),
                new KeyValuePair<string, string>("Check webfas Directory",
                    "ls -lah /opt/mnp/webfas"),
                new KeyValuePair<string, string>("Check Bus ID",
                   "cat /opt/mnp/config/.masterConfig.xml | grep bus_id"),

                // AT Commands
                new KeyValuePair<string, string>("AT check flash modem",
                    "mmcli -m $(uci get network.private.device) --command=\"AT+QPRTPARA=4\""),
            };

            await RunAndPrintCheckMnpxCommandsAsync(commands, sshClient, vehicle, filePath);

            stopwatch.Stop();
            _logger.LogDebug("Finish {checkType}-execute checking", checkingType);
            await WriteFileAsync($"Finish {checkingType}-execute checking. Duration {stopwatch.Elapsed.Seconds} second." + Environment.NewLine, filePath);
        }

        /// <summary>
        /// Clears the MCU asset folder before running the shared download-and-prepare step with the
        /// R1 settings.
        /// </summary>
        private async Task<Response<bool>> PrepareR1Async(
            SshClient sshClient,
            VehicleIp vehicle,
            string filePath)
        {
            // The result of the removal is ignored. A missing folder or a failed delete does not
            // stop preparation.
            await ExecuteSshCommandAsync(sshClient, vehicle, "Remove Old MCU Assets", BuildSshRunShellCmdAndWaitCommandParameters("rm -rf /nc/update_assets/mcu", filePath, false));

            var preInstallResponse = await PrepareAutomaticMnpxRemoteUpdateAsync(sshClient, vehicle, filePath, _r1AutoRemoteUpdateSettings.FileNames, _r1AutoRemoteUpdateSettings.PrepareCommands, _r1AutoRemoteUpdateSettings.BaseSourceUrl, _r1AutoRemoteUpdateSettings.CommandTimeoutSeconds);
            return preInstallResponse;
        }

        /// <summary>
        /// Downloads each configured file into /nc on the vehicle, optionally deleting the old copy
        /// first, then runs the prepare commands in /nc in order. Download or command failures at
        /// Error level throw TimeoutException. The method returns Success only when everything
        /// completed.
        /// </summary>
        private async Task<Response<bool>> PrepareAutomaticMnpxRemoteUpdateAsync(
            SshClient sshClient,
            VehicleIp vehicle,
            string filePath,
            IDictionary<string, bool> files,
            IDictionary<string, string> commands,
            string sourceUrl,
            int timeoutSeconds)
        {
            // Each key is a path relative to both the source URL and /nc. The flag says whether to
            // delete the existing copy before downloading.
            foreach (var (fileRelativePath, needsRemoveBefore) in files)
            {
                var fileName = Path.GetFileName(fileRelativePath);
                var parentDirectory = Path.GetDirectoryName(fileRelativePath) ?? "";
                // Example: "/mcu/a.bin" gives target dir "/nc/mcu/" and URL sourceUrl +
                // "/mcu/a.bin", while "a.bin" gives "/nc/" and sourceUrl + "/a.bin". Paths with a
                // folder must start with "/", because no separator is inserted.
                var targetDir = string.IsNullOrEmpty(parentDirectory) ? "/nc/" : "/nc" + parentDirectory + "/";
                var targetFile = string.IsNullOrEmpty(parentDirectory) ? sourceUrl + "/" + fileRelativePath : sourceUrl + fileRelativePath;

                // Remove existing file
                if (needsRemoveBefore)
                {
                    // Built the same way as the target path, for example "/nc/mcu/a.bin". The
                    // delete result is ignored.
                    var removeFile = string.IsNullOrEmpty(parentDirectory) ? "/nc/" + fileName : "/nc" + fileRelativePath;
                    await ExecuteSshCommandAsync(sshClient, vehicle, "Delete file " + fileName, BuildSshRunShellCmdAndWaitCommandParameters("rm -f " + removeFile, filePath, false, "/nc"));
                }

                // Download installation files
                var downloadCommandName = "Download file " + fileName;
                // -c continues a partial download, so without the delete step an existing complete
                // or partial file is reused rather than fetched again.
                var downloadCommand = "wget --no-check-certificate -c -P " + targetDir + " " + targetFile;
                var downloadResponse = await ExecuteSshCommandAsync(sshClient, vehicle, downloadCommandName, BuildSshRunShellCmdAndWaitCommandParameters(downloadCommand, filePath, false, "/nc", timeoutSeconds));
                // Only Error-level responses throw. A download that fails with a message is logged
                // as a Warning and preparation continues.
                ThrowIfError(downloadResponse);
            }

            // Prepare steps commands
            foreach (var (commandName, command) in commands)
            {
                // Prepare commands have no timeout parameter, so they use the builder's default of
                // 0 seconds.
                var preInstallCommandResponse = await ExecuteSshCommandAsync(sshClient, vehicle, commandName, BuildSshRunShellCmdAndWaitCommandParameters(command, filePath, false, "/nc"));
                ThrowIfError(preInstallCommandResponse);
            }

            return Response<bool>.Success(true);
        }

        /// <summary>
        /// Runs each configured install command in order through the retrying runner, passing along
        /// the client each step returns. The first command that still fails after retries throws,
        /// so later commands never run.
        /// </summary>
        private async Task<Response<SshClient>> RunAutomaticMnpxRemoteUpdateAsync(
            SshClient sshClient,
            VehicleIp vehicle,
            AutoRemoteUpdateBaseSettings settings,
            bool needsWakeup)
        {
            var vehicleDir = GetVehicleDirectory(_baseLogsDirectory, vehicle.VehicleId);

            foreach (var installCommand in settings.InstallCommands)
            {
                var filePath = vehicleDir + "execute.log";
                // The source URL is passed only when wakeup is needed, because ReconnectSsh needs
                // it for the keep-wakeup download.
                var url = needsWakeup ? settings.BaseSourceUrl : null;
                var itemResponse = await DoRunAutomaticMnpxRemoteUpdateAsync(sshClient, vehicle, installCommand, filePath, "/nc", settings.CommandTimeoutSeconds, settings.CommandIdleTimeoutSeconds, needsWakeup, url);
                if (!itemResponse.IsSuccess)
                {
                    throw new Exception(itemResponse.Message);
                }

                // A command may have reconnected, so the next command must use the client it
                // returned.
                sshClient = itemResponse.Value;
            }

            return Response<SshClient>.Success(sshClient);
        }

        /// <summary>
        /// Wraps DoRunInstallCommand in retry and fallback policies. A non-success result is
        /// retried up to 3 times, 5 seconds apart, for 4 attempts in all. After that the fallback
        /// returns Error "Run &lt;command&gt; failed". Exceptions thrown inside are not handled by
        /// these result-based policies and propagate at once.
        /// </summary>
        private async Task<Response<SshClient>> DoRunAutomaticMnpxRemoteUpdateAsync(
            SshClient sshClient,
            VehicleIp vehicle,
            AutomationCommand commandData,
            string filePath,
            string workingDir,
            int timeoutSeconds,
            int idleTimeoutSeconds,
            bool needsWakeup,
            string? baseSourceUrl = null)
        {
            // Create retry policy
            var initCommandRetryPolicy = Policy
                .HandleResult<Response<SshClient>>(response => !response.IsSuccess)
                .WaitAndRetryAsync(
                    3,
                    _ => TimeSpan.FromSeconds(5),
                    onRetry: (response, timeSpan, retryCount, _) =>
                    {
                        // Runs between attempts, before the 5-second wait.
                        _logger.LogDebug("Retry number [{retryCount}]. Waiting [{timeSpan}] before next attempt.", retryCount, timeSpan);
                        // A failed attempt may have reconnected: the retry runs on the client it returns
                        if (response.Result.Value is not null)
                        {
                            // Reassigns the captured local that the execute lambda reads. The next
                            // attempt therefore runs on the client that a Warning result carried,
                            // which may be a reconnected one.
                            sshClient = response.Result.Value;
                        }
                    }
                );

            // Create fallback policy
            var fallbackPolicy = Policy
                .HandleResult<Response<SshClient>>(response => !response.IsSuccess)
                .FallbackAsync(
                    _ =>
                    {
                        _logger.LogError("Retry run [{command}] for vehicle [{vehicleId}] has reached maximum attempts.",
                            commandData.Command, vehicle.VehicleId);
                        return System.Threading.Tasks.Task.FromResult(Response<SshClient>.Error("Run " + commandData.Command + " failed"));
                    });

            // Chain them together
            var finalPolicy = fallbackPolicy.WrapAsync(initCommandRetryPolicy);

            // Execute policy
            var policyResult = await finalPolicy.ExecuteAsync(async () =>
            {
                // Reads sshClient at call time, so each retry sees any replacement made in
                // onRetry.
                var handleCommandResponse = await DoRunInstallCommand(sshClient, vehicle, commandData, filePath, workingDir, timeoutSeconds, idleTimeoutSeconds, needsWakeup, baseSourceUrl);
                return handleCommandResponse;
            });

            // Either the last successful result, or the fallback Error, which carries no client.
            return policyResult;
        }

        /// <summary>
        /// Runs one install command. If the response asks for a reconnect, it drops the session,
        /// waits three minutes and reconnects. When ExpectedResult is set, it runs the optional
        /// extra command and then the success-check command, and compares that output. It returns
        /// Warning with the current client when the expected text is missing, so the retry can
        /// reuse it.
        /// </summary>
        private async Task<Response<SshClient>> DoRunInstallCommand(
            SshClient sshClient,
            VehicleIp vehicle,
            AutomationCommand commandData,
            string filePath,
            string workingDir,
            int timeoutSeconds,
            int idleTimeoutSeconds,
            bool needsWakeup,
            string? baseSourceUrl = null)
        {
            // The install command's output is written to the log only; the success decision comes
            // from the separate check command.
            var commandResponse = await ExecuteSshCommandAsync(sshClient, vehicle, commandData.CommandName, BuildSshRunShellCmdAndWaitCommandParameters(commandData.Command, filePath, false, workingDir, timeoutSeconds, idleTimeoutSeconds));
            // An Error-level response is not thrown here. The flow goes on to the checks, where an
            // empty ExpectedResult makes it count as success.
            if (commandResponse is { ResponseLevel: not ResponseLevel.Error, Value.NeedsReconnect: true })
            {
                sshClient.Disconnect();
                _logger.LogDebug("SSH Connection to [{ipAddress}] is disconnected. Waiting 3 minutes before continue.", vehicle.IpAddress);
                await WriteFileAsync("SSH Connection to [" + vehicle.IpAddress + "] is disconnected. Waiting 3 minutes before continue.", filePath);
                // A fixed three-minute wait before reconnecting, without polling in between.
                await Task.Delay(TimeSpan.FromMinutes(3));

                _logger.LogDebug("Start reconnecting for [{ipAddress}]", vehicle.IpAddress);
                await WriteFileAsync("Start reconnecting for [" + vehicle.IpAddress + "]", filePath);
                // On failure the old client is already disconnected, and Error is returned so the
                // outer retry runs the command again.
                var reconnectResponse = await ReconnectSsh(vehicle, needsWakeup, baseSourceUrl, timeoutSeconds);
                if (!reconnectResponse.IsSuccess)
                {
                    return Response<SshClient>.Error(reconnectResponse.Message);
                }

                sshClient = reconnectResponse.Value;
            }
            _logger.LogDebug("Finish run command [{command}] for vehicle [{vehicleId}] with IP [{ipAddress}]", commandData.Command, vehicle.VehicleId, vehicle.IpAddress);
            await WriteFileAsync($"Finish run command [{commandData.Command}] for vehicle [{vehicle.VehicleId}] with IP [{vehicle.IpAddress}]", filePath);

            // Without an expected result, running the command, and reconnecting if asked, is all
            // that defines success. The additional and check commands are skipped.
            if (string.IsNullOrEmpty(commandData.ExpectedResult))
            {
                return Response<SshClient>.Success(sshClient);
            }
            // The additional command runs before the check and only when an expected result
            // exists. Its Error-level response throws, ending the retries.
            if (!string.IsNullOrEmpty(commandData.AdditionalCommand))
            {
                _logger.LogDebug("Start run command [{command}] for vehicle [{vehicleId}] with IP [{ipAddress}]", commandData.AdditionalCommand, vehicle.VehicleId, vehicle.IpAddress);
                await WriteFileAsync($"Start run command [{commandData.AdditionalCommand}] for vehicle [{vehicle.VehicleId}] with IP [{vehicle.IpAddress}]", filePath);
                var additionalCommandName = "Run command " + commandData.AdditionalCommand;
                var additionalCommandResponse = await ExecuteSshCommandAsync(sshClient, vehicle, additionalCommandName, BuildSshRunShellCmdAndWaitCommandParameters(commandData.AdditionalCommand, filePath, false, "", timeoutSeconds));
                ThrowIfError(additionalCommandResponse);
                _logger.LogDebug("Finish run command [{command}] for vehicle [{vehicleId}] with IP [{ipAddress}]", commandData.AdditionalCommand, vehicle.VehicleId, vehicle.IpAddress);
                await WriteFileAsync($"Finish run command [{commandData.AdditionalCommand}] for vehicle [{vehicle.VehicleId}] with IP [{vehicle.IpAddress}]", filePath);
            }

            _logger.LogDebug("Start checking is [{command}] success for vehicle [{vehicleId}] with IP [{ipAddress}]", commandData.SuccessCommand, vehicle.VehicleId, vehicle.IpAddress);
            await WriteFileAsync($"Start checking is [{commandData.SuccessCommand}] success for vehicle [{vehicle.VehicleId}] with IP [{vehicle.IpAddress}]", filePath);
            var checkCommandName = "Run check is " + commandData.SuccessCommand + " success";
            // ReturnResult is true here because the output content is compared below.
            var checkResponse = await ExecuteSshCommandAsync(sshClient, vehicle, checkCommandName, BuildSshRunShellCmdAndWaitCommandParameters(commandData.SuccessCommand, filePath, true, "", timeoutSeconds));
            ThrowIfError(checkResponse);
            _logger.LogDebug("Finish checking is [{command}] success for vehicle [{vehicleId}] with IP [{ipAddress}]", commandData.SuccessCommand, vehicle.VehicleId, vehicle.IpAddress);
            await WriteFileAsync($"Finish checking is [{commandData.SuccessCommand}] success for vehicle [{vehicle.VehicleId}] with IP [{vehicle.IpAddress}]", filePath);

            // The comparison is a case-insensitive substring match. Example: expected "installed"
            // matches output "Package INSTALLED ok".
            var isContainSuccessResult = checkResponse.Value.Content.Contains(commandData.ExpectedResult, StringComparison.InvariantCultureIgnoreCase);
            if (isContainSuccessResult)
            {
                _logger.LogDebug("Install [{command}] is success for vehicle [{vehicleId}] with IP [{ipAddress}]", commandData.SuccessCommand, vehicle.VehicleId, vehicle.IpAddress);
                await WriteFileAsync($"Install [{commandData.SuccessCommand}] is success for vehicle [{vehicle.VehicleId}] with IP [{vehicle.IpAddress}]", filePath);
                return Response<SshClient>.Success(sshClient);
            }

            await PrintAndSaveWarningToFileAsync($"Install [{commandData.SuccessCommand}] is failed for vehicle [{vehicle.VehicleId}] with IP [{vehicle.IpAddress}]", filePath);
            // Warning keeps the client in Value, which onRetry in the caller reads back.
            return Response<SshClient>.Warning(sshClient, "Result does not contain " + commandData.ExpectedResult);
        }

        /// <summary>
        /// Reconnects after an install step dropped the session. When needsWakeup is set, each
        /// attempt first runs the full wakeup sequence. A failed connect is retried up to 3 times,
        /// 30 seconds apart. A failed wakeup throws, and the result-based policies do not catch
        /// that.
        /// </summary>
        private async Task<Response<SshClient>> ReconnectSsh(VehicleIp vehicle, bool needsWakeup, string? baseUrl, int? timeoutSeconds)
        {
            // Create retry policy
            var initCommandRetryPolicy = Policy
                .HandleResult<Response<SshClient>>(response => !response.IsSuccess)
                .WaitAndRetryAsync(
                    3,
                    _ => TimeSpan.FromSeconds(30),
                    onRetry: (response, timeSpan, retryCount, _) =>
                    {
                        _logger.LogDebug("Retry number [{retryCount}]. Waiting [{timeSpan}] before next attempt.", retryCount, timeSpan);
                    }
                );

            // Create fallback policy
            var fallbackPolicy = Policy
                .HandleResult<Response<SshClient>>(response => !response.IsSuccess)
                .FallbackAsync(
                    _ =>
                    {
                        _logger.LogError("Retry reconnecting SSH for vehicle [{vehicleId}] has reached maximum attempts.",
                            vehicle.VehicleId);
                        return System.Threading.Tasks.Task.FromResult(Response<SshClient>.Error("Reconnecting failed"));
                    });

            // Chain them together
            var finalPolicy = fallbackPolicy.WrapAsync(initCommandRetryPolicy);

            // Execute policy
            var policyResult = await finalPolicy.ExecuteAsync(DoConnectSshClient);
            // Either the connected client, or Error "Reconnecting failed" from the fallback.
            return policyResult;

            // Creates a new SshClient on every attempt from the same credentials.
            async Task<Response<SshClient>> DoConnectSshClient()
            {
                // RunRemoteWakeupAsync has its own retries, so one reconnect attempt can itself
                // spend several wakeup attempts.
                if (needsWakeup)
                {
                    var wakeupResponse = await RunRemoteWakeupAsync(vehicle, baseUrl, timeoutSeconds);
                    if (!wakeupResponse.IsSuccess)
                    {
                        throw new Exception(wakeupResponse.Message);
                    }
                }

                var clientCredentials = BuildNetworkClientCredentials(vehicle);
                var clientResponse = BuildAndConnectSshClient(clientCredentials);
                // Any non-success connect, including a refused one, becomes Error and triggers the
                // next retry.
                if (!clientResponse.IsSuccess)
                {
                    return await System.Threading.Tasks.Task.FromResult(Response<SshClient>
                        .Error(clientResponse.Message));
                }
                _logger.LogDebug("Finish checking is initiator success for vehicle [{vehicleId}] with IP [{ipAddress}]", vehicle.VehicleId, vehicle.IpAddress);

                return await System.Threading.Tasks.Task.FromResult(Response<SshClient>.Success(clientResponse.Value));
            }
        }

        /// <summary>
        /// Asks the vehicle's migrate_record init script for info. It succeeds only when the output
        /// contains a quoted "pid" key. An Error-level response throws before the other checks.
        /// </summary>
        private async Task<Response<bool>> CheckNamingMigrationAsync(
            SshClient sshClient,
            VehicleIp vehicle,
            string filePath)
        {
            _logger.LogDebug("Start check naming migration for vehicle [{vehicleId}] with IP [{ipAddress}]", vehicle.VehicleId, vehicle.IpAddress);
            await WriteFileAsync($"Start check naming migration for vehicle [{vehicle.VehicleId}] with IP [{vehicle.IpAddress}]", filePath);
            // ReturnResult is true, so the output content is available for the pid check.
            var response = await ExecuteSshCommandAsync(sshClient, vehicle, "Check naming migration", BuildSshRunShellCmdAndWaitCommandParameters("/etc/init.d/migrate_record info", filePath, true));
            // Error responses throw here, so the IsSuccess branch below only sees non-Error
            // failures.
            ThrowIfError(response);
            _logger.LogDebug("Finish check naming migration for vehicle [{vehicleId}] with IP [{ipAddress}]", vehicle.VehicleId, vehicle.IpAddress);
            await WriteFileAsync($"Finish check naming migration for vehicle [{vehicle.VehicleId}] with IP [{vehicle.IpAddress}]", filePath);
            if (!response.IsSuccess)
            {
                _logger.LogError(response.Message);
                return Response<bool>.Error(response.Message);
            }
            // The check is a plain substring match on "\"pid\"", including the quotes.
            var isNamingMigrationRunning = response.Value.Content.Contains("\"pid\"");
            if (!isNamingMigrationRunning)
            {
                return Response<bool>.Error("Naming Migration Not Running");
            }

            return Response<bool>.Success(true);
        }

        /// <summary>
        /// The wakeup sequence: UDP nudges from this host, then over SSH a script download, two
        /// script runs and an ignition command. Each attempt that fails is retried up to 3 times, 5
        /// seconds apart, and after that the fallback returns Error "Start wakeup failed". One
        /// attempt takes at least 55 seconds of nudging plus 2 minutes of waits.
        /// </summary>
        private async Task<Response<bool>> RunRemoteWakeupAsync(VehicleIp vehicle, string? baseUrl, int? timeoutSeconds)
        {
            _logger.LogDebug("Start wakeup process for vehicle [{vehicleId}] with IP [{ipAddress}]", vehicle.VehicleId, vehicle.IpAddress);

            // Create retry policy
            var initCommandRetryPolicy = Policy
                .HandleResult<Response<bool>>(response => !response.IsSuccess)
                .WaitAndRetryAsync(
                    3,
                    _ => TimeSpan.FromSeconds(5),
                    onRetry: (response, timeSpan, retryCount, _) =>
                    {
                        _logger.LogDebug("Retry number [{retryCount}]. Waiting [{timeSpan}] before next attempt.", retryCount, timeSpan);
                    }
                );

            // Create fallback policy
            var fallbackPolicy = Policy
                .HandleResult<Response<bool>>(response => !response.IsSuccess)
                .FallbackAsync(
                    _ =>
                    {
                        _logger.LogError("Retry start wakeup for vehicle [{vehicleId}] has reached maximum attempts.",
                            vehicle.VehicleId);
                        return System.Threading.Tasks.Task.FromResult(Response<bool>.Error("Start wakeup failed"));
                    });

            // Chain them together
            var finalPolicy = fallbackPolicy.WrapAsync(initCommandRetryPolicy);

            // Execute policy
            var policyResult = await finalPolicy.ExecuteAsync(async () =>
            {
                // Nudges are sent on every attempt. An invalid IP makes it return silently, and
                // the SSH part then runs anyway.
                await DoRunRemoteWakeupScript(vehicle);

                // Defaults: an empty base URL and a 30-second command timeout when the caller
                // passes nulls.
                var wakeupResponse = await RunKeepWakeupScript(vehicle, baseUrl ?? "", timeoutSeconds ?? 30);
                if (!wakeupResponse.IsSuccess)
                {
                    return Response<bool>.Error(wakeupResponse.Message);
                }

                _logger.LogDebug("Finish wakeup process for vehicle [{vehicleId}] with IP [{ipAddress}]", vehicle.VehicleId, vehicle.IpAddress);
                return Response<bool>.Success(true);
            });

            return policyResult;
        }

        /// <summary>
        /// Sends five UDP datagrams to the vehicle by running a shell pipeline on this host, one
        /// every 5 seconds, then waits 30 seconds. The total is about 55 seconds. Invalid IP
        /// strings return at once without sending.
        /// </summary>
        private async Task DoRunRemoteWakeupScript(VehicleIp vehicle)
        {
            // Validates with IPAddress.TryParse before the address is put into a bash command
            // line.
            if (!System.Net.IPAddress.TryParse(vehicle.IpAddress, out _))
            {
                _logger.LogError("IP Address [{ipAddress}] is not valid", vehicle.IpAddress);
                return;
            }

            var count = 0;
            // Five sends: count goes 0 to 4, with a 5-second delay after each.
            while (count < 5)
            {
                var wakeupCommand = "echo \"Hello\" | netcat -v -u " + vehicle.IpAddress + " 3030";

                using var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "/bin/bash",
                        Arguments = "-c \"" + wakeupCommand + "\"",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };

                process.OutputDataReceived += (_, e) =>
                {
                    if (e.Data != null) _logger.LogDebug(e.Data);
                };
                process.ErrorDataReceived += (_, e) =>
                {
                    if (e.Data != null) _logger.LogDebug(e.Data);
                };

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // The exit task is discarded. Pacing comes from the fixed delay below, not from
                // the process finishing.
                _ = process.WaitForExitAsync();

                await Task.Delay(TimeSpan.FromSeconds(5));
                count++;
            }

            // Extra settle time after the last send before the SSH part of the wakeup tries to
            // connect.
            await Task.Delay(TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Opens its own SSH connection, downloads keep_wakeup.py into /nc from baseUrl, runs two
        /// scripts against a fixed MCU address, then sends the ignition request. Each script run is
        /// followed by a one-minute wait. The first non-success response returns Error so the
        /// wakeup retry starts again.
        /// </summary>
        private async Task<Response<bool>> RunKeepWakeupScript(VehicleIp vehicle, string baseUrl, int timeoutSeconds)
        {
            var clientCredentials = BuildNetworkClientCredentials(vehicle);
            var clientResponse = BuildAndConnectSshClient(clientCredentials);
            if (!clientResponse.IsSuccess)
            {
                return Response<bool>.Error(clientResponse.Message);
            }

            // This connection is separate from the caller's client and is disposed when the method
            // returns.
            using var sshClient = clientResponse.Value;
            const string scriptName = "keep_wakeup.py";
            var commandName = "Download keep wakeup script";
            var downloadCommand = $"wget --no-check-certificate -c -P /nc/ {baseUrl}/{scriptName}";

            _logger.LogDebug("Start [{commandName}] for vehicle [{vehicleId}] with IP [{ipAddress}]",
                commandName, vehicle.VehicleId, vehicle.IpAddress);

            var downloadResponse = await ExecuteSshCommandAsync(sshClient, vehicle, "Download keep wakeup script", BuildSshRunShellCmdAndWaitCommandParameters(downloadCommand, "", false, "/nc", timeoutSeconds));
            if (!downloadResponse.IsSuccess)
            {
                _logger.LogError("Error on download keep wakeup script. Message => [{message}]", downloadResponse.Message);
                return Response<bool>.Error(downloadResponse.Message);
            }

            _logger.LogDebug("Finish [{commandName}] process for vehicle [{vehicleId}] with IP [{ipAddress}]",
                commandName, vehicle.VehicleId, vehicle.IpAddress);

            // Both scripts run from /nc, in this order; wakeup.py has to be present there already,
            // because only keep_wakeup.py is downloaded.
            var commands = new List<KeyValuePair<string, string>>
            {
                new("Run Wakeup", "python wakeup.py -c_mcu 10.13.201.240"),
                new("Run Keep Wakeup", "python keep_wakeup.py -c_mcu 10.13.201.240")
            };

            foreach (var command in commands)
            {
                _logger.LogDebug("Start [{commandName}] for vehicle [{vehicleId}] with IP [{ipAddress}]",
                    command.Key, vehicle.VehicleId, vehicle.IpAddress);

                var runResponse = await ExecuteSshCommandAsync(sshClient, vehicle, command.Key, BuildSshRunShellCmdAndWaitCommandParameters(command.Value, "", false, "/nc", timeoutSeconds));
                if (!runResponse.IsSuccess)
                {
                    _logger.LogError("Error on execute keep wakeup script. Message => [{message}]", runResponse.Message);
                    return Response<bool>.Error(runResponse.Message);
                }

                _logger.LogDebug("Finish [{commandName}] process for vehicle [{vehicleId}] with IP [{ipAddress}]",
                    command.Key, vehicle.VehicleId, vehicle.IpAddress);
                _logger.LogDebug("Waiting 1 minute before continue");
                // Runs after each script, including the last, so the loop adds two minutes in
                // total.
                await Task.Delay(TimeSpan.FromMinutes(1));
            }

            _logger.LogDebug("Start [{commandName}] for vehicle [{vehicleId}] with IP [{ipAddress}]",
                "curl 10.13.201.60:54321/?cmd=AA && curl 10.13.201.60:54321/?cmd=SU", vehicle.VehicleId, vehicle.IpAddress);

            // Two requests joined with &&, so the second is sent only if the first succeeds.
            const string ignitionCommand = "curl 10.13.201.60:54321/?cmd=AA && curl 10.13.201.60:54321/?cmd=SU";
            var ignitionCommandResponse = await ExecuteSshCommandAsync(sshClient, vehicle, "Check current relay status & Turn the ignition on using Q-remote", BuildSshRunShellCmdAndWaitCommandParameters(ignitionCommand, "", false, "/nc", timeoutSeconds));
            if (!ignitionCommandResponse.IsSuccess)
            {
                _logger.LogError("Error on ignition command. Message => [{message}]", ignitionCommandResponse.Message);
                return Response<bool>.Error(ignitionCommandResponse.Message);
            }

            _logger.LogDebug("Finish [{commandName}] process for vehicle [{vehicleId}] with IP [{ipAddress}]",
                "Check current relay status & Turn the ignition on using Q-remote", vehicle.VehicleId, vehicle.IpAddress);

            return Response<bool>.Success(true);
        }

        /// <summary>
        /// Publishes an empty message to the system reset topic over SSH. A failure is only logged
        /// and never thrown, so callers continue to disconnect.
        /// </summary>
        private async Task StopRemoteWakeupAsync(SshClient sshClient, VehicleIp vehicle, string filePath)
        {
            _logger.LogDebug("Start stop wakeup process for vehicle [{vehicleId}] with IP [{ipAddress}]", vehicle.VehicleId, vehicle.IpAddress);
            // With an empty filePath, as every caller passes, the output still goes through the
            // command's file settings with no path.
            var response = await ExecuteSshCommandAsync(sshClient, vehicle, "End Remote Wakeup", BuildSshRunShellCmdAndWaitCommandParameters("mosquitto_pub -t mcu/cmd/system_reset -m \"\"", filePath, false));
            _logger.LogDebug("Finish stop wakeup process for vehicle [{vehicleId}] with IP [{ipAddress}]", vehicle.VehicleId, vehicle.IpAddress);
            if (!response.IsSuccess)
            {
                _logger.LogError(response.Message);
            }
        }

        /// <summary>
        /// Scans the vehicle LAN with arp-scan on br-lan, then checks the scan output against the
        /// CSV device plan for the given type. "R1" uses the simple all-present rule. Every other
        /// type uses the R5 rule with the DEM count. A missing CSV returns Error.
        /// </summary>
        private async Task<Response<bool>> CheckIpPlanAsync(
            string deviceType,
            SshClient sshClient,
            VehicleIp vehicle,
            string filePath)
        {
            // ReturnResult is true because the scan output is matched against the plan below.
            var response = await ExecuteSshCommandAsync(sshClient, vehicle, "Check IP Plan", BuildSshRunShellCmdAndWaitCommandParameters("arp-scan -I br-lan -l", filePath, true));
            ThrowIfError(response);

            // The scan runs before this check, so a missing plan file is only detected after the
            // scan.
            var ipFilePath = _workingDirectory + "device_ip_plan.csv";
            if (!File.Exists(ipFilePath))
            {
                return Response<bool>.Error("Source file " + ipFilePath + " can't be found");
            }

            // Filtering on Type is case-insensitive, so rows typed "r5" and "R5" are both
            // included. The sequence is lazy and is enumerated in the checker.
            var sources = MTCsvHelper.ReadWithMap<DeviceIp, DeviceIpMap>(ipFilePath)
                .Where(x => x.Type.Equals(deviceType, StringComparison.InvariantCultureIgnoreCase));

            // The comparison is exact and case-sensitive; "r1" goes down the R5 path.
            if (deviceType == "R1")
            {
                return Response<bool>.Success(await CheckR1IpPlanAsync(sources, response.Value.Content, filePath));
            }
            return Response<bool>.Success(await CheckR5IpPlanAsync(sources, response.Value.Content, filePath, vehicle.VehicleId));
        }

        /// <summary>
        /// Every R1 plan entry must appear in the scan output. Each missing address is logged as a
        /// warning, and the loop keeps going so all of them are reported.
        /// </summary>
        private async Task<bool> CheckR1IpPlanAsync(
            IEnumerable<DeviceIp> sources,
            string commandResult,
            string logFilePath)
        {
            var hasError = false;
            foreach (var current in sources)
            {
                // A substring match on the raw scan text.
                if (!commandResult.Contains(current.IpAddress))
                {
                    hasError = true;
                    await PrintAndSaveWarningToFileAsync($"IP Address [{current.IpAddress}] for [{current.Name}] can't be found", logFilePath);
                }
            }

            return !hasError;
        }

        /// <summary>
        /// Checks R5 plan entries: camera modules are ignored, TFT entries are limited by the
        /// vehicle's DEM count, and every other entry must appear in the scan. Trace with NumOfDems
        /// 1 and a present TFT named "TFT A": "A" does not contain "1", so tftCount becomes 1,
        /// later TFT rows are skipped, and the result is true. Returns false if the system config
        /// lookup fails.
        /// </summary>
        private async Task<bool> CheckR5IpPlanAsync(
            IEnumerable<DeviceIp> sources,
            string commandResult,
            string logFilePath,
            string vehicleId)
        {
            var hasError = false;

            // Retrieve NumOfDems for vehicle
            var systemConfigResponse = await _systemConfigurationServices.GetSystemConfigurationByUnregisteredVehicleIdAsync(vehicleId);
            // Without the configuration the DEM count is unknown, so the plan check fails without
            // inspecting any entry.
            if (!systemConfigResponse.IsSuccess)
            {
                _logger.LogError("Error on getting system config data. Message: [{message}]", systemConfigResponse.Message);
                return false;
            }
            var config = systemConfigResponse.Value;

            var tftCount = 0;
            var tftIndex = 0;
            var missingTft = new List<string>();

            _logger.LogDebug("Vehicle [{vehicleId}] has this configuration: [{config}]", vehicleId, config);
            foreach (var current in sources)
            {
                // Matched by exact module name. "Dashcam" and "Cam" rows are not required to be
                // present.
                switch (current.Module)
                {
                    case "Dashcam":
                    case "Cam":
                        continue;

                    case "TFT":
                        {
                            var numOfDems = config.NumOfDems;
                            // No TFT is checked when the vehicle has no DEMs. Once tftCount
                            // reaches the DEM count, further TFT rows are ignored.
                            if (numOfDems <= 0 || tftCount >= numOfDems)
                            {
                                continue;
                            }

                            // Example: with tftIndex 0 a name containing "1" is taken as the next
                            // numbered TFT and advances tftIndex. Its address is recorded as
                            // missing only if absent. Present numbered TFTs do not raise tftCount.
                            if (current.Name.Contains($"{tftIndex + 1}"))
                            {
                                tftIndex++;
                                if (!commandResult.Contains(current.IpAddress))
                                {
                                    missingTft.Add(current.IpAddress);
                                }
                            }
                            else if (commandResult.Contains(current.IpAddress))
                            {
                                tftCount++;
                            }
                            else
                            {
                                missingTft.Add(current.IpAddress);
                            }
                            break;
                        }

                    default:
                        {
                            if (commandResult.Contains(current.IpAddress))
                            {
                                continue;
                            }
                            hasError = await PrintAndSaveWarningAsync($"IP Address [{current.IpAddress}] can't be found.");
                            break;
                        }
                }
            }

            // Shortcut: with no non-TFT errors and tftCount equal to the DEM count, it returns
            // true even if missingTft has entries.
            if (!hasError && tftCount == config.NumOfDems)
            {
                return true;
            }

            // All missing TFT addresses are reported in one warning, comma-separated.
            var missingTftAddresses = string.Join(',', missingTft);
            if (!string.IsNullOrEmpty(missingTftAddresses))
            {
                hasError = await PrintAndSaveWarningAsync($"These IP Addresses [{missingTftAddresses}] can't be found.");
            }

            return !hasError;

            // Writes the warning and returns true, so each call site can set hasError in one step.
            async Task<bool> PrintAndSaveWarningAsync(string message)
            {
                await PrintAndSaveWarningToFileAsync(message, logFilePath);
                return true;
            }
        }

        /// <summary>
        /// Fetches the module delivery XML from the vehicle's MCU over HTTP and keeps the FWM
        /// lines. It succeeds when they contain the expected version text. A mismatch writes a
        /// warning and returns Error. Both callers pass isPreInstall true.
        /// </summary>
        private async Task<Response<bool>> CheckMcuVersionAsync(
            SshClient sshClient,
            VehicleIp vehicle,
            string filePath,
            bool isPreInstall,
            string deviceType)
        {
            // "R5" uses host .240 and every other device type uses .250 on the same fixed subnet.
            var lastOctet = deviceType == "R5" ? "240" : "250";
            var command = $"curl -m 10 10.13.201.{lastOctet}/ModulesDelivery.xml | grep FWM";
            var response = await ExecuteSshCommandAsync(sshClient, vehicle, "Check MCU version", BuildSshRunShellCmdAndWaitCommandParameters(command, filePath, true));
            ThrowIfError(response);

            // The pre-install text is a prefix of the post-install text, so the post-install match
            // is the stricter one.
            var successResult = isPreInstall ? "16790" : "16790v131";
            if (response.Value.Content.Contains(successResult, StringComparison.InvariantCultureIgnoreCase))
            {
                return Response<bool>.Success(true);
            }

            var errorMessage = "MCU version does not contain " + successResult;
            await PrintAndSaveWarningToFileAsync(errorMessage, filePath);
            return Response<bool>.Error(errorMessage);
        }

        /// <summary>
        /// For every R5 plan entry whose name contains "MCU", checks the bus IDs served by that
        /// module. TFT entries are limited to the vehicle's DEM count. The first failing module
        /// returns Error. A missing plan file or config lookup failure also returns Error.
        /// </summary>
        private async Task<Response<bool>> CheckBusIdAsync(
            SshClient sshClient,
            VehicleIp vehicle,
            string filePath)
        {
            var ipFilePath = _workingDirectory + "device_ip_plan.csv";
            if (!File.Exists(ipFilePath))
            {
                return Response<bool>.Error("Source file " + ipFilePath + " can't be found");
            }

            // Always filtered to R5 rows; this check is only called from the R5 pipeline.
            var rawSources = MTCsvHelper.ReadWithMap<DeviceIp, DeviceIpMap>(ipFilePath)
                .Where(x => x.Type.Equals("R5", StringComparison.InvariantCultureIgnoreCase));

            var systemConfigResponse = await _systemConfigurationServices.GetSystemConfigurationByUnregisteredVehicleIdAsync(vehicle.VehicleId);
            if (!systemConfigResponse.IsSuccess)
            {
                _logger.LogError("Error on getting system config data. Message: [{message}]", systemConfigResponse.Message);
                return Response<bool>.Error("Error on getting system config data. Message: [" + systemConfigResponse.Message + "]");
            }

            var config = systemConfigResponse.Value;
            var totalDem = config.NumOfDems;
            var demCount = 0;

            // Rows whose name lacks "MCU" are skipped before the module type is looked at.
            foreach (var current in rawSources)
            {
                if (!current.Name.Contains("MCU"))
                {
                    continue;
                }

                // A VehicleIp with the module's address, used to build the curl target. The
                // command still runs on the vehicle's existing sshClient.
                var fakeTargetVehicle = new VehicleIp() { VehicleId = vehicle.VehicleId };
                // Example: NumOfDems 2 checks the first two TFT MCU rows in file order and skips
                // the rest.
                if (current.Module == "TFT")
                {
                    if (demCount >= totalDem)
                    {
                        continue;
                    }

                    fakeTargetVehicle.IpAddress = current.IpAddress;
                    var tftBusIdResponse = await DoCheckBusIdAsync(sshClient, fakeTargetVehicle, current.Name, filePath);
                    if (!tftBusIdResponse.IsSuccess)
                    {
                        return Response<bool>.Error(tftBusIdResponse.Message);
                    }
                    demCount++;
                    continue;
                }

                fakeTargetVehicle.IpAddress = current.IpAddress;
                var busIdResponse = await DoCheckBusIdAsync(sshClient, fakeTargetVehicle, current.Name, filePath);
                if (!busIdResponse.IsSuccess)
                {
                    return Response<bool>.Error(busIdResponse.Message);
                }
            }

            return Response<bool>.Success(true);
        }

        /// <summary>
        /// Reads CompanyID, LocationID and PositionID from the target module's XML through the
        /// vehicle session and validates them. CompanyID must equal the fixed value, while
        /// LocationID and PositionID must be present and not "0". Each failure writes a warning and
        /// returns Error.
        /// </summary>
        private async Task<Response<bool>> DoCheckBusIdAsync(
            SshClient sshClient,
            VehicleIp vehicle,
            string systemName,
            string filePath)
        {
            // The sed keeps lines shaped like <Tag>Value< and prints "Tag:Value". Example:
            // "<LocationID>12</LocationID>" becomes "LocationID:12". Values with characters other
            // than letters and digits do not match and are dropped.
            var command = "curl --max-time 10 " + vehicle.IpAddress + "/ModulesDelivery.xml" + " | grep -E \"Company|Location|Position\" | sed -n 's/.*<\\([a-zA-Z]*\\)>\\([a-zA-Z0-9]*\\)<.*/\\1:\\2/p'";
            var commandName = "Check Bus ID of " + systemName;
            var response = await ExecuteSshCommandAsync(sshClient, vehicle, commandName, BuildSshRunShellCmdAndWaitCommandParameters(command, filePath, true));
            ThrowIfError(response);

            // Parse response
            var busIdValues = response.Value.Content.SplitOnCarriageReturn()
                .Select(line => line.Split(':'))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => parts[0].Trim(), parts => parts[1].Trim());

            // The comparison is an exact string match after trimming. A missing key is treated the
            // same as a wrong value.
            if (!busIdValues.TryGetValue("CompanyID", out var companyId) || companyId != "652166")
            {
                var errorMessage = $"CompanyID value of [{systemName}] from vehicle [{vehicle.VehicleId}] is missing or invalid (expected 652166)";
                await PrintAndSaveWarningToFileAsync(errorMessage, filePath);
                return Response<bool>.Error(errorMessage);
            }

            // "0" is rejected as a string. A value such as "00" would pass.
            if (!busIdValues.TryGetValue("LocationID", out var locationId) || locationId == "0")
            {
                var errorMessage = $"LocationID value of [{systemName}] from vehicle [{vehicle.VehicleId}] is missing or invalid (should not be 0)";
                await PrintAndSaveWarningToFileAsync(errorMessage, filePath);
                return Response<bool>.Error(errorMessage);
            }

            if (!busIdValues.TryGetValue("PositionID", out var positionId) || positionId == "0")
            {
                var errorMessage = $"PositionID value of [{systemName}] from vehicle [{vehicle.VehicleId}] is missing or invalid (should not be 0)";
                await PrintAndSaveWarningToFileAsync(errorMessage, filePath);
                return Response<bool>.Error(errorMessage);
            }

            return Response<bool>.Success(true);
        }

        /// <summary>
        /// Runs diagnostic commands in list order with a 60-second timeout each, writing output to
        /// filePath. The first command ending at Error level throws TimeoutException and the rest
        /// are skipped. Warnings do not stop the loop.
        /// </summary>
        private async Task RunAndPrintCheckMnpxCommandsAsync(
            IList<KeyValuePair<string, string>> commands,
            SshClient sshClient,
            VehicleIp vehicle,
            string filePath)
        {
            foreach (var item in commands)
            {
                // ReturnResult is false because only the log file output is needed here.
                var response = await ExecuteSshCommandAsync(sshClient, vehicle, item.Key, BuildSshRunShellCmdAndWaitCommandParameters(item.Value, filePath, false, "", 60));
                ThrowIfError(response);
            }
        }

        /// <summary>
        /// Builds a shell command from the parameter list and runs it on the given client. A
        /// successful result maps to Success. A failure with a message maps to Warning and keeps
        /// the result; a failure without one maps to Error "Error timeout". If the factory returns
        /// something that is not a shell command, the result is Error.
        /// </summary>
        private async Task<Response<NetworkCommandResponse>> ExecuteSshCommandAsync(
            SshClient sshClient,
            VehicleIp vehicle,
            string commandName,
            IList<KeyValuePair<string, string>> commandParameters)
        {
            // The factory needs credentials to build the command object; execution uses the client
            // passed in, not a new connection.
            var clientCredentials = BuildNetworkClientCredentials(vehicle);
            if (_networkCommandFactory.Build(clientCredentials, commandName, commandParameters) is SshRunShellCmdAndWaitCommand sshRunShellCmdAndWaitCommand)
            {
                var result = await sshRunShellCmdAndWaitCommand.ExecuteAsync(sshClient);
                // Example: Success false with an empty Message gives Error "Error timeout", which
                // ThrowIfError turns into a TimeoutException. Success false with Message "x" gives
                // Warning, which ThrowIfError lets through.
                return result.Success ?
                    Response<NetworkCommandResponse>.Success(result) :
                    string.IsNullOrEmpty(result.Message) ?
                        Response<NetworkCommandResponse>.Error("Error timeout") :
                        Response<NetworkCommandResponse>.Warning(result, result.Message);
            }

            _logger.LogError("NetworkCommand is null");
            return Response<NetworkCommandResponse>.Error("NetworkCommand is null");
        }

        /// <summary>
        /// Builds and runs an SCP copy command synchronously. Unlike the SSH path, any failure maps
        /// to Error with the command's message.
        /// </summary>
        private Response<NetworkCommandResponse> ExecuteScpCommand(
            VehicleIp vehicle,
            string commandName,
            IList<KeyValuePair<string, string>> commandParameters)
        {
            var clientCredentials = BuildNetworkClientCredentials(vehicle);
            if (_networkCommandFactory.Build(clientCredentials, commandName, commandParameters) is ScpCopyLocalFilesCommand scpCopyLocalFilesCommand)
            {
                var result = scpCopyLocalFilesCommand.Execute();
                return result.Success
                    ? Response<NetworkCommandResponse>.Success(result)
                    : Response<NetworkCommandResponse>.Error(result.Message);
            }

            _logger.LogError("NetworkCommand is null");
            return Response<NetworkCommandResponse>.Error("NetworkCommand is null");
        }

        /// <summary>
        /// Parameter list consumed by the network command factory. The key names must match what
        /// the factory reads.
        /// </summary>
        private static IList<KeyValuePair<string, string>> BuildScpCopyLocalFilesCommandParameters(string sourceDir, string targetDir)
        {
            var commandParameters = new List<KeyValuePair<string, string>>
            {
                new("ScpCommandRequestType", "CopyLocalFiles"),
                new("SourceDirectory", sourceDir),
                new("TargetDirectory", targetDir),
                new("NeedRealtimeDisplay", "true"),
            };
            return commandParameters;
        }

        /// <summary>
        /// Parameter list for a shell command that waits for completion. Output is always shown in
        /// real time and written to filePath. Booleans and timeouts are passed as strings, for
        /// example "True" and "60". Timeouts default to "0" when not given.
        /// </summary>
        private static IList<KeyValuePair<string, string>> BuildSshRunShellCmdAndWaitCommandParameters(string command, string filePath, bool returnResult, string workingDir = "", int timeoutSeconds = 0, int idleTimeoutSeconds = 0)
        {
            var commandParameters = new List<KeyValuePair<string, string>>
            {
                new("SshCommandType", "RunShellCmdAndWait"),
                new("ShellCommand", command),
                new("WorkingDirectory", workingDir),
                new("TimeOutSeconds", timeoutSeconds.ToString()),
                new("IdleTimeoutSeconds", idleTimeoutSeconds.ToString()),
                new("NeedRealtimeDisplay", "true"),
                new("WriteToFile", "true"),
                new("ReturnResult", returnResult.ToString()),
                new("FilePath", filePath),
            };
            return commandParameters;
        }

        /// <summary>
        /// Port is not set, so the value NetworkClientCredentials defaults to is what the SSH
        /// client uses.
        /// </summary>
        private NetworkClientCredentials BuildNetworkClientCredentials(VehicleIp vehicle)
        {
            var networkClientCredentials = new NetworkClientCredentials()
            {
                Host = vehicle.IpAddress,
                Name = "Connect to vehicle " + vehicle.VehicleId,
                UserName = _vehicleInfoSettings.DefaultUsername,
                Password = _vehicleInfoSettings.DefaultPassword
            };
            return networkClientCredentials;
        }

        /// <summary>
        /// Creates and connects an SshClient. A connected client gives Success. An exception whose
        /// message contains "refused" (case-insensitive) gives Info with the unconnected client,
        /// which callers treat as a sleeping vehicle. Every other exception gives Error with the
        /// message "Timeout".
        /// </summary>
        private Response<SshClient> BuildAndConnectSshClient(NetworkClientCredentials clientCredentials)
        {
            var client = new SshClient(clientCredentials.Host, clientCredentials.Port, clientCredentials.UserName, clientCredentials.Password);
            try
            {
                client.Connect();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to connect Ssh Client. Settings[{networkClientCredentials}] ErrorMessage=[{errorMessage}]", clientCredentials, e.Message);
                // The original exception message is kept only in the log; the Error response
                // always says "Timeout".
                return e.Message.Contains("refused", StringComparison.InvariantCultureIgnoreCase) ? Response<SshClient>.Info(client, e.Message) : Response<SshClient>.Error("Timeout");
            }

            return Response<SshClient>.Success(client);
        }

        /// <summary>
        /// Sends the same message to the logger and, with a "WARNING: " prefix, to the log file.
        /// </summary>
        private async Task PrintAndSaveWarningToFileAsync(string errorMessage, string filePath)
        {
            _logger.LogWarning(errorMessage);
            await WriteFileAsync("WARNING: " + errorMessage, filePath);
        }

        /// <summary>
        /// Appends one line to filePath, creating the file if needed, in the form "[&lt;UTC
        /// time&gt;] -&gt; message". Exceptions while writing are logged at debug and swallowed.
        /// Opening the stream happens before the try block, so a failure there reaches the caller.
        /// </summary>
        private async Task WriteFileAsync(string message, string filePath)
        {
            var semaphore = new SemaphoreSlim(1, 1);
            await using var fs = new FileStream(filePath, FileMode.Append, FileAccess.Write);
            await using var writer = new StreamWriter(fs);
            try
            {
                await semaphore.WaitAsync();
                await writer.WriteLineAsync($"[{DateTime.UtcNow}] -> {message}");
            }
            catch (Exception e)
            {
                _logger.LogDebug(e, "Error on writing file to [{filePath}] with message: [{message}]", filePath, e.Message);
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Converts only Error-level responses into a TimeoutException, whatever the cause,
        /// including a command that could not be built. Warnings and successes pass through.
        /// </summary>
        private static void ThrowIfError(Response<NetworkCommandResponse> response)
        {
            if (response.ResponseLevel == ResponseLevel.Error)
            {
                throw new TimeoutException(response.Message);
            }
        }

        /// <summary>
        /// Appends the vehicle id and a trailing delimiter to the parent directory and creates the
        /// folder if needed. Example: "logs/" with "V1" gives "logs/V1/". Every per-vehicle log
        /// path is built this way.
        /// </summary>
        private static string GetVehicleDirectory(string parentDirectory, string vehicleNo)
        {
            var vehicleDir = parentDirectory + vehicleNo;
            vehicleDir = FileHelper.EnsureTrailingDelimiter(vehicleDir);
            FileHelper.EnsureDirectoryExists(vehicleDir);

            return vehicleDir;
        }

        #endregion MNPX R5 Update
    }
}
