/*
 * Scheduled job that sends a device information request. It reads JSON from the merged job data
 * under JobData and deserializes it into DeviceInfoRequestTaskData. It then runs a
 * DeviceInfoRequestTask built from that data and the injected device config, network command, MQTT
 * command request and logger factories. Missing JSON is thrown to Quartz, while a null
 * deserialization result or any exception raised later is only logged.
 */
using Prireto.Common.Core.Exceptions;
using Prireto.Common.Core.Utils;
using Prireto.Common.Network.Interfaces;
using Prireto.Integration.MQTT.Interfaces;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Domain.Config;
using Prireto.Evnolia.Services.API.Services.Devices;
using Microsoft.Extensions.Logging;
using Quartz;

namespace Prireto.Evnolia.Services.API.Services.Scheduler;

public class DeviceInfoRequestJob : IJob
{
    private IDeviceConfigDataServices _deviceConfigDataServices;
    private INetworkCommandFactory _networkCommandFactory;
    private IMqttCommandRequestFactory _mqttCommandRequestFactory;
    private ILoggerFactory _loggerFactory;
    private readonly ILogger<DeviceInfoRequestJob> _logger;

    public DeviceInfoRequestJob(IDeviceConfigDataServices deviceConfigDataServices,
        INetworkCommandFactory networkCommandFactory, IMqttCommandRequestFactory mqttCommandRequestFactory,
        ILoggerFactory loggerFactory)
    {
        _deviceConfigDataServices = deviceConfigDataServices;
        _networkCommandFactory = networkCommandFactory;
        _mqttCommandRequestFactory = mqttCommandRequestFactory;
        _loggerFactory = loggerFactory;
        _logger = _loggerFactory.CreateLogger<DeviceInfoRequestJob>();
    }

    /// <summary>
    /// Executes the DeviceInfoRequestJob. Expects jobdata to contain an object of the type <see cref="DeviceInfoRequestTaskData"/>.
    /// </summary>
    public async Task Execute(IJobExecutionContext context)
    {
        JobKey key = context.JobDetail.Key;

        // some sanity checks.
        JobDataMap dataMap = context.MergedJobDataMap;
        string? jsonData = dataMap.GetString("JobData");
        // The check sits before the try, so this exception is not caught below and reaches the
        // scheduler.
        if (jsonData == null)
            throw new CoreConfigurationException($"Failed to execute Job [{key}] - No JobData set");

        try
        {
            DeviceInfoRequestTaskData? taskData =
                MTJsonConvert.DeserializeObject<DeviceInfoRequestTaskData>(jsonData,
                    localizationIdentifier: nameof(DeviceInfoRequestJob));
            // A null result ends the run with an error log instead of building a task.
            if (taskData == null)
            {
                _logger.LogError(message: "Failed to execute DeviceInfoRequestJob [{jobKey}] - No TaskData set",
                    key);
                return;
            }

            var task = new DeviceInfoRequestTask(_deviceConfigDataServices, _networkCommandFactory,
                _mqttCommandRequestFactory,
                taskData, _loggerFactory);
            // Execute on the task is synchronous, and awaiting Task.CompletedTask finishes at
            // once, so this method returns only after that call does.
            task.Execute();
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, message: "Error in executing DeviceInfoRequestJob with message: [{errorMessage}]",
                ex.Message);
        }
    }
}
