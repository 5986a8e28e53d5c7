/*
 * Runs the request's shell command on the device over SSH with the target's credentials. On
 * success the printed output is saved as the device's information; on failure the error is logged
 * and nothing is saved.
 */
using Microsoft.Extensions.Logging;
using Prireto.Common.Network.Interfaces;
using Prireto.Integration.MQTT.Interfaces;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Domain.Config;

namespace Prireto.Evnolia.Services.API.Services.Devices;

/// <summary>Asks a device for its information over SSH (what the request's command prints) and stores it.</summary>
public class DeviceInfoRequestTask
{
    private readonly IDeviceConfigDataServices _deviceConfigDataServices;
    private readonly INetworkCommandFactory _networkCommandFactory;
    private readonly DeviceInfoRequestTaskData _taskData;
    private readonly ILogger<DeviceInfoRequestTask> _logger;

    /// <param name="mqttCommandRequestFactory">Handed by the job; the information is read over SSH.</param>
    public DeviceInfoRequestTask(IDeviceConfigDataServices deviceConfigDataServices, INetworkCommandFactory networkCommandFactory,
        IMqttCommandRequestFactory mqttCommandRequestFactory, DeviceInfoRequestTaskData taskData, ILoggerFactory loggerFactory)
    {
        _deviceConfigDataServices = deviceConfigDataServices;
        _networkCommandFactory = networkCommandFactory;
        _taskData = taskData;
        _logger = loggerFactory.CreateLogger<DeviceInfoRequestTask>();
    }

    public void Execute()
    {
        var target = _taskData.Target;
        var result = _networkCommandFactory.Build(target.ToNetworkClientCredentials(), "DeviceInfoRequest",
            [new("SshCommandType", "RunShellCommand"), new("ShellCommand", _taskData.Command)])!.Execute();
        if (!result.Success)
        {
            _logger.LogError("Device [{deviceId}] gave no information for [{command}]: {message}", target.DeviceId, _taskData.Command, result.Message);
            // Returning here saves nothing for this device in this run.
            return;
        }

        // The command's output is stored as it came, under the device id.
        _deviceConfigDataServices.SaveDeviceInfo(target.DeviceId, result.Content);
    }
}
