using System.Collections.Specialized;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Prireto.Evnolia.Domain.Config;
using Prireto.Evnolia.Services.API.Services.Scheduler;
using Quartz;
using Quartz.Impl;

namespace Prireto.Evnolia.UpdatePlanScheduler;

/// <summary>
/// The scheduler of the device update plans: a Quartz scheduler of its own whose jobs
/// <see cref="DeviceUpdatePlanJobFactory"/> builds. Each queued request runs once, at once, with its task data as JSON
/// under "JobData".
/// </summary>
public class DeviceUpdatePlanScheduler : IHostedService
{
    private readonly IScheduler _scheduler;

    public DeviceUpdatePlanScheduler(DeviceUpdatePlanJobFactory jobFactory)
    {
        _scheduler = new StdSchedulerFactory(new NameValueCollection { ["quartz.scheduler.instanceName"] = "UpdatePlanScheduler" })
            .GetScheduler().GetAwaiter().GetResult();
        _scheduler.JobFactory = jobFactory;
    }

    public Task StartAsync(CancellationToken cancellationToken) => _scheduler.Start(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => _scheduler.Shutdown(true, cancellationToken);

    public Task QueueAsync(DeviceConfigUpdateTaskData taskData) => QueueAsync<DeviceConfigUpdateJob>("configupdate", taskData);

    public Task QueueAsync(DeviceInfoRequestTaskData taskData) => QueueAsync<DeviceInfoRequestJob>("inforequest", taskData);

    private async Task QueueAsync<TJob>(string partition, object taskData) where TJob : IJob
    {
        var job = JobBuilder.Create<TJob>().WithIdentity($"job-{Guid.NewGuid()}", partition).Build();
        var trigger = TriggerBuilder.Create()
            .WithIdentity($"{job.Key}_trgr")
            .StartNow()
            .UsingJobData("JobData", JsonConvert.SerializeObject(taskData))
            .Build();
        await _scheduler.ScheduleJob(job, trigger);
    }
}
