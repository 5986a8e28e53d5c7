/*
 * Scheduled job that applies a device configuration update. It reads a JSON string from the merged
 * job data under the key JobData. It passes that string, together with the device config data
 * services, network command factory and logger factory, to a new device config update task and
 * awaits it.
 */
using Prireto.Common.Core.Exceptions;
using Prireto.Common.Network.Interfaces;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Services.Devices;
using Microsoft.Extensions.Logging;
using Quartz;

namespace Prireto.Evnolia.Services.API.Services.Scheduler;

public class DeviceConfigUpdateJob : IJob
{
    private IDeviceConfigDataServices _deviceConfigDataServices;
    private INetworkCommandFactory _networkCommandFactory;
    private ILoggerFactory _loggerFactory;
    private readonly ILogger<DeviceConfigUpdateJob> _logger;

    public DeviceConfigUpdateJob(IDeviceConfigDataServices deviceConfigDataServices, INetworkCommandFactory networkCommandFactory, ILoggerFactory loggerFactory)
    {
        _deviceConfigDataServices = deviceConfigDataServices;
        _networkCommandFactory = networkCommandFactory;
        _loggerFactory = loggerFactory;
        _logger = _loggerFactory.CreateLogger<DeviceConfigUpdateJob>();
    }

    /// <summary>
    /// Executes the DeviceConfigUpdateJob. Expects jobdata to contain the task data as JSON.
    /// </summary>
    public async Task Execute(IJobExecutionContext context)
    {
        JobKey key = context.JobDetail.Key;

        // some sanity checks.
        JobDataMap dataMap = context.MergedJobDataMap;
        // MergedJobDataMap combines the job detail data with the trigger data, and trigger entries
        // win on shared keys.
        string? jsonData = dataMap.GetString("JobData");
        // This check runs before the try, so the exception is not caught below and reaches the
        // scheduler as a job failure, unlike errors from the task itself.
        if (jsonData == null)
            throw new CoreConfigurationException($"Failed to execute Job [{key}] - No JobData set");

        try
        {
            var task = new DeviceConfigUpdateTask(_deviceConfigDataServices, _networkCommandFactory, jsonData, _loggerFactory);
            await task.ExecuteAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, message: "Error in executing DeviceConfigUpdateJob with message: [{errorMessage}]",
                ex.Message);
        }
    }
}
