/*
 * Runs device configuration update plans synchronously against one or more targets. For each
 * target, Execute pairs the plan and the target in a DeviceConfigUpdateTaskData and runs a new
 * DeviceConfigUpdateTask built from the injected data services, command factory and logger
 * factory. The single-target overload returns the task's response, while the list overload runs
 * the targets in order and ignores their results. Two private helpers build a Quartz job under a
 * random identity and schedule it to start at once, with the task data serialized to JSON.
 */
using Prireto.Common.Core;
using Prireto.Common.Network.Interfaces;
using Prireto.Evnolia.Domain.Config;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Domain.Interfaces;
using Prireto.Evnolia.Services.API.Services.Scheduler;
using Prireto.Evnolia.UpdatePlanScheduler;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Quartz;
using SlimMessageBus;

namespace Prireto.Evnolia.Services.API.Services.Devices;

public class DeviceUpdatePlanExecutor : IDeviceUpdatePlanExecutor
{
    private IDeviceConfigDataServices _deviceConfigDataServices;
    private INetworkCommandFactory _networkCommandFactory;
    private ILoggerFactory _loggerFactory;
    private readonly ILogger<DeviceUpdatePlanExecutor> _logger;

    public DeviceUpdatePlanExecutor(IDeviceConfigDataServices deviceConfigDataServices,
        INetworkCommandFactory networkCommandFactory, ILoggerFactory loggerFactory)
    {
        _deviceConfigDataServices = deviceConfigDataServices;
        _networkCommandFactory = networkCommandFactory;
        _loggerFactory = loggerFactory;

        _logger = _loggerFactory.CreateLogger<DeviceUpdatePlanExecutor>();
        
    }

    public Response<bool> Execute(DeviceUpdatePlan deviceUpdatePlan, DeviceCommandRequestTarget target)
    {
        var taskData = new DeviceConfigUpdateTaskData(deviceUpdatePlan, target);
        var task = new DeviceConfigUpdateTask(_deviceConfigDataServices, _networkCommandFactory, taskData,
            _loggerFactory);
        return task.Execute();
    }
    
    public void Execute(DeviceUpdatePlan deviceUpdatePlan, IList<DeviceCommandRequestTarget> targets)
    {
        foreach (var target in targets)
        {
            var taskData = new DeviceConfigUpdateTaskData(deviceUpdatePlan, target);
            var task = new DeviceConfigUpdateTask(_deviceConfigDataServices, _networkCommandFactory, taskData,
                _loggerFactory);
            task.Execute();
        }
    }

    private IJobDetail BuildDeviceConfigUpdateJob()
    {
        // A fresh GUID per call keeps job keys in the configupdate group distinct.
        var id = Guid.NewGuid().ToString();
        const string partition = "configupdate";
        var jobDetail = JobBuilder.Create<DeviceConfigUpdateJob>()
            .WithIdentity($"job-{id}", partition)
            .Build();

        return jobDetail;
    }

    private async Task QueueDeviceConfigUpdateJob(IScheduler scheduler, IJobDetail deviceConfigUpdateJob, 
        DeviceConfigUpdateTaskData taskData)
    {
        var jobKey = deviceConfigUpdateJob.Key;
        var jobType = deviceConfigUpdateJob.JobType;
        // The task data travels as a JSON string under the JobData key of the trigger's data map
        // rather than the job detail's.
        var jobDataContent = JsonConvert.SerializeObject(taskData);
        _logger.LogDebug($"{nameof(DeviceUpdatePlanExecutor)}.{nameof(QueueDeviceConfigUpdateJob)} -> [{{jobKey}}], {nameof(deviceConfigUpdateJob.JobType)}=[{{jobType}}]",
            jobKey, jobType.ToString());

        var jobDataMap = new JobDataMap()
        {
            ["JobData"] = jobDataContent
        };            
        var trigger = TriggerBuilder.Create()
            .WithIdentity($"{jobKey}_trgr")
            .StartNow()
            .UsingJobData(jobDataMap)
            .Build();
        await scheduler.ScheduleJob(deviceConfigUpdateJob, trigger);
    }
}
