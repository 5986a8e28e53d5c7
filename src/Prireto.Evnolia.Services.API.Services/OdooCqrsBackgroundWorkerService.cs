/*
 * Starts a scheduler from the Quartz scheduler factory and adds the refresh job when the host
 * starts. The job's first run is set for the next 03:00 local time, then every 12 hours, so it
 * runs around 03:00 and 15:00. Unlike the NDOV worker, an existing job with the same key is kept,
 * not replaced. Stopping only logs and waits one second.
 */
using Prireto.Evnolia.Services.API.Services.Scheduler;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quartz;

namespace Prireto.Evnolia.Services.API.Services;

public class OdooCqrsBackgroundWorkerService : IHostedService
{
    private readonly ILogger<OdooCqrsBackgroundWorkerService> _logger;
    private readonly ISchedulerFactory _schedulerFactory;

    private IScheduler? _scheduler;

    public OdooCqrsBackgroundWorkerService(ISchedulerFactory schedulerFactory, ILogger<OdooCqrsBackgroundWorkerService> logger)
    {
        _schedulerFactory = schedulerFactory;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation($"{nameof(OdooCqrsBackgroundWorkerService)}.{nameof(StartAsync)}");

        _scheduler = await _schedulerFactory.GetScheduler(cancellationToken);
        // The scheduler is started explicitly here before the job is added.
        await _scheduler.Start(cancellationToken);

        var odooCqrsRefreshJob = BuildOdooCqrsRefreshJob();
        await ScheduleJobIfNeeded(_scheduler, odooCqrsRefreshJob);

        await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation($"{nameof(OdooCqrsBackgroundWorkerService)}.{nameof(StopAsync)}");
        await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
    }

    private static IJobDetail BuildOdooCqrsRefreshJob()
    {
        var job = JobBuilder.Create<OdooCqrsRefreshJob>()
            .WithIdentity("odoocqrsrefreshjob", "odoo")
            .Build();

        return job;
    }
    
    private async Task ScheduleJobIfNeeded(IScheduler scheduler, IJobDetail odooCqrsRefreshJob)
    {
        var jobKey = odooCqrsRefreshJob.Key;
        var exists = await scheduler.CheckExists(jobKey);
        if (exists)
        {
            // The stored job keeps its old trigger, so a changed interval or start time only takes
            // effect once that job is gone.
            _logger.LogInformation("OdooCqrsRefreshJob already scheduled -> JobKey=[{jobKey}] -> no need to reschedule", jobKey);
            return;
        }

        _logger.LogInformation("OdooCqrsRefreshJob scheduling for next 3AM, repeating every 12 hours -> JobKey=[{jobKey}]", jobKey);

        var next3AM = GetNext3AM();
        // next3AM has no specified kind, so the offset is taken from the local zone.
        DateTimeOffset startAt = new DateTimeOffset(next3AM);
        int repeatIntervalHours = 12;

        var trigger = TriggerBuilder.Create()
            .WithIdentity($"{jobKey}_trgr")
            .StartAt(startAt)
            .WithSchedule(SimpleScheduleBuilder.RepeatHourlyForever(repeatIntervalHours)) // Repeat every 12 hours
            .Build();

        await scheduler.ScheduleJob(odooCqrsRefreshJob, trigger);
    }

    /// <summary>
    /// Builds today's 03:00 and moves it to tomorrow only if now is strictly later. For example,
    /// 02:30 gives today at 03:00, 10:15 gives tomorrow, and exactly 03:00 keeps today.
    /// </summary>
    private static DateTime GetNext3AM()
    {
        DateTime now = DateTime.Now;
        DateTime next3AM = new(now.Year, now.Month, now.Day, 3, 0, 0);

        if (now > next3AM)
            next3AM = next3AM.AddDays(1);

        return next3AM;
    }
}
