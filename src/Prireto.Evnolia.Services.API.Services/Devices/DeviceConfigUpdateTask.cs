/*
 * Runs an update plan's shell commands on one device over SSH and records the outcome. Execute
 * splits the task data into plan and target, and Run sends each command with the target's
 * credentials. Execute then logs any failure and saves a DeviceUpdateResult either way. The second
 * constructor reads the task data from JSON. The credentials extension at the end is also used by
 * the device information task.
 */
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Common.Core.Utils;
using Prireto.Common.Network.Domain;
using Prireto.Common.Network.Interfaces;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Domain.Config;

namespace Prireto.Evnolia.Services.API.Services.Devices;

/// <summary>
/// Runs the commands of an update plan on one device over SSH, in order, stopping at the first that fails, and stores
/// how it went.
/// </summary>
public class DeviceConfigUpdateTask
{
    private readonly IDeviceConfigDataServices _deviceConfigDataServices;
    private readonly INetworkCommandFactory _networkCommandFactory;
    private readonly DeviceConfigUpdateTaskData _taskData;
    private readonly ILogger<DeviceConfigUpdateTask> _logger;

    public DeviceConfigUpdateTask(IDeviceConfigDataServices deviceConfigDataServices, INetworkCommandFactory networkCommandFactory,
        DeviceConfigUpdateTaskData taskData, ILoggerFactory loggerFactory)
    {
        _deviceConfigDataServices = deviceConfigDataServices;
        _networkCommandFactory = networkCommandFactory;
        _taskData = taskData;
        _logger = loggerFactory.CreateLogger<DeviceConfigUpdateTask>();
    }

    /// <summary>The task of the <see cref="DeviceConfigUpdateTaskData"/> that <paramref name="jsonData"/> holds.</summary>
    public DeviceConfigUpdateTask(IDeviceConfigDataServices deviceConfigDataServices, INetworkCommandFactory networkCommandFactory,
        string jsonData, ILoggerFactory loggerFactory)
        : this(deviceConfigDataServices, networkCommandFactory,
            MTJsonConvert.DeserializeObject<DeviceConfigUpdateTaskData>(jsonData, nameof(DeviceConfigUpdateTask))!, loggerFactory)
    {
    }

    /// <summary>
    /// Task.Run puts the blocking SSH work on the thread pool.
    /// </summary>
    public Task<Response<bool>> ExecuteAsync() => Task.Run(Execute);

    public Response<bool> Execute()
    {
        var (plan, target) = _taskData;
        var response = Run(plan, target);
        if (!response.IsSuccess)
        {
            _logger.LogError("Update plan [{planName}] failed on [{deviceId}]: {message}", plan.Name, target.DeviceId, response.Message);
        }

        // Saved on success and on failure alike; the message is either the command count or the
        // failing command with its error.
        _deviceConfigDataServices.SaveDeviceUpdateResult(new DeviceUpdateResult
        {
            PlanId = plan.Id,
            DeviceId = target.DeviceId,
            Success = response.IsSuccess,
            Message = response.Message
        });
        return response;
    }

    private Response<bool> Run(DeviceUpdatePlan plan, DeviceCommandRequestTarget target)
    {
        var credentials = target.ToNetworkClientCredentials();
        foreach (var command in plan.Commands)
        {
            // Every command gets its own network command with the same credentials, named after
            // the plan; the '!' assumes Build returns one for these parameters.
            var result = _networkCommandFactory.Build(credentials, plan.Name,
                [new("SshCommandType", "RunShellCommand"), new("ShellCommand", command)])!.Execute();
            if (!result.Success)
            {
                // Later commands are not run, and commands that already ran are not undone.
                return Response<bool>.Error(false, $"[{command}]: {result.Message}", nameof(Execute));
            }
        }

        // For example, a plan of 3 commands yields "3 commands ran"; an empty plan skips the loop
        // and succeeds with "0 commands ran".
        return Response<bool>.Success(true, $"{plan.Commands.Count} commands ran", nameof(Execute));
    }
}

public static class DeviceCommandRequestTargetExtensions
{
    public static NetworkClientCredentials ToNetworkClientCredentials(this DeviceCommandRequestTarget target) => new()
    {
        Name = "Connect to device " + target.DeviceId,
        Host = target.IpAddress,
        UserName = target.UserName,
        Password = target.Password
    };
}
