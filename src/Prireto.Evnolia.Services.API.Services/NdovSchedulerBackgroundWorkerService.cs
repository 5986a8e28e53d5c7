/*
 * Registers the NDOV background jobs with a Quartz scheduler when the host starts. The scheduler
 * is taken lazily from the scheduler provider service and cached. The timetable job is always
 * scheduled, to run daily at midnight in the configured time zone. The AVMS payload job is added
 * only when SendAvmsPayload is set. The cleanup job is added only when RepeatCleanupOldDataMin is
 * positive. Each schedule step first deletes any job stored under the same key, so a restart
 * replaces old triggers with ones built from the current settings. Both settings objects are read
 * once, in the constructor.
 */
using Prireto.Common.Scheduler.Interfaces;
using Prireto.Integration.NDOV.Domain;
using Prireto.Integration.NDOV.Interfaces;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.Scheduler;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using Quartz;
using TimeZoneConverter;

namespace Prireto.Evnolia.Services.API.Services;

public class NdovSchedulerBackgroundWorkerService : IHostedService
{
    private ISchedulerProviderService SchedulerProviderService;
    private readonly ILogger<NdovSchedulerBackgroundWorkerService> _logger;
    private readonly NdovServicesSettings _ndovServicesSettings;
    private readonly AvmsConfigSettings _avmsConfigSettings;
    /// <summary>
    /// Filled on the first GetScheduler call and reused by every later schedule step.
    /// </summary>
    private IScheduler? _scheduler;

    public NdovSchedulerBackgroundWorkerService(ISchedulerProviderService schedulerProviderService, INdovServicesSettingsProvider ndovServicesSettingsProvider, IAvmsConfigSettingsProvider avmsConfigSettingsProvider, ILoggerFactory loggerFactory)
    {
        SchedulerProviderService = schedulerProviderService;
        _logger = loggerFactory.CreateLogger<NdovSchedulerBackgroundWorkerService>();
        _ndovServicesSettings = ndovServicesSettingsProvider.Get();
        _avmsConfigSettings = avmsConfigSettingsProvider.Get();
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation($"{nameof(NdovSchedulerBackgroundWorkerService)}.{nameof(StartAsync)}");
            // Waits one second before any scheduling. A cancelled token makes this wait throw.
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);

            var timeTableJob = BuildTimeTableJob();
            await ScheduleTimeTableJob(timeTableJob);

            if (_ndovServicesSettings.SendAvmsPayload)
            {
                var sendNdovAvmsPayloadJob = BuildSendAvmsPayloadJob();
                await ScheduleSendAvmsPayloadJob(sendNdovAvmsPayloadJob);
            }

            // A zero or negative interval skips the cleanup job entirely instead of building a
            // trigger.
            if (_ndovServicesSettings.RepeatCleanupOldDataMin > 0)
            {
                var cleanupOldDataJob = BuildCleanupJob();
                await ScheduleCleanupJob(cleanupOldDataJob);
            }
        }
        catch (NpgsqlException ex) when (ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("DB connection pool exhausted: {Message}", ex.Message);
            await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
        }
        catch (Exception ex)
        {
            // Any other error is logged and rethrown after a ten second pause, so it fails the
            // host's start.
            _logger.LogError(ex, "Unhandled exception in background worker");
            await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            throw;
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation($"{nameof(NdovSchedulerBackgroundWorkerService)}.{nameof(StopAsync)}");

        try
        {
            _logger.LogInformation("DisconnectAsync");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to disconnect NdovSchedulerBackgroundWorkerService {exceptionMessage}", ex.Message);
        }

        // StopAsync itself only logs and then waits one second.
        await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
    }

    private IJobDetail BuildTimeTableJob()
    {
        var timeTableJob = JobBuilder.Create<NdovTimeTableJob>()
            .WithIdentity("NdovTimetableJob", "main")
            .Build();

        return timeTableJob;
    }

    private async Task ScheduleTimeTableJob(IJobDetail timeTableJob)
    {
        var scheduler = GetScheduler();
        var jobKey = timeTableJob.Key;

        var exists = await scheduler.CheckExists(jobKey);
        if (exists)
        {
            // In Quartz, deleting a job also removes its triggers. Without this, scheduling the
            // new trigger under the same identity would collide with the stored one.
            await scheduler.DeleteJob(jobKey);
            _logger.LogDebug("ScheduleTimeTableJob already scheduled -> JobKey=[{jobKey}] -> remove the old job and schedule the new one", jobKey);
        }

        _logger.LogDebug("ScheduleTimeTableJob scheduled every day at 00:00 AM -> [{jobKey}]", jobKey);
        // The trigger name is built from the job key's text form, group then name, so this gives
        // "main.NdovTimetableJob_trgr". The setting string is resolved through TimeZoneConverter,
        // which accepts both IANA and Windows zone ids.
        var trigger = TriggerBuilder.Create()
            .WithIdentity($"{jobKey}_trgr")
            .WithDailyTimeIntervalSchedule(s => 
                s.WithIntervalInHours(24)
                    .StartingDailyAt(new TimeOfDay(0, 0))
                    .InTimeZone(TZConvert.GetTimeZoneInfo(_ndovServicesSettings.TimeZoneInfo))
            )
            .Build();

        await scheduler.ScheduleJob(timeTableJob, trigger);
    }

    private IJobDetail BuildSendAvmsPayloadJob()
    {
        var sendAvmsPayloadJob = JobBuilder.Create<SendNdovAvmsPayloadJob>()
            .WithIdentity("SendNdovAvmsPayloadJob", "main")
            .Build();

        return sendAvmsPayloadJob;
    }

    private async Task ScheduleSendAvmsPayloadJob(IJobDetail sendAvmsPayloadJob)
    {
        var scheduler = GetScheduler();
        var jobKey = sendAvmsPayloadJob.Key;

        var exists = await scheduler.CheckExists(jobKey);
        if (exists)
        {
            await scheduler.DeleteJob(jobKey);
            _logger.LogDebug("ScheduleSendAvmsPayloadJob already scheduled -> JobKey=[{jobKey}] -> remove the old job and schedule the new one", jobKey);
        }

        // TimeoutSeconds is used as the repeat interval. With 30, the trigger fires immediately
        // and then every 30 seconds.
        var executionTime = _avmsConfigSettings.TimeoutSeconds;
        _logger.LogDebug("ScheduleSendAvmsPayloadJob scheduled every [{executionTime}] second -> [{jobKey}]", executionTime, jobKey);
        var trigger = TriggerBuilder.Create()
            .WithIdentity($"{jobKey}_trgr")

            .StartNow()
            .WithSchedule(SimpleScheduleBuilder.RepeatSecondlyForever(executionTime)
                .WithMisfireHandlingInstructionNextWithRemainingCount()) // If missed, skip to the next interval
            .Build();

        await scheduler.ScheduleJob(sendAvmsPayloadJob, trigger);
    }

    private IJobDetail BuildCleanupJob()
    {
        var cleanupJob = JobBuilder.Create<Prireto.Integration.NDOV.Services.API.Scheduler.NdovCleanupJob>()
            .WithIdentity("NdovCleanupJob", "main")
            .Build();

        return cleanupJob;
    }

    private async Task ScheduleCleanupJob(IJobDetail cleanupJob)
    {
        var scheduler = GetScheduler();
        var jobKey = cleanupJob.Key;

        var exists = await scheduler.CheckExists(jobKey);
        if (exists)
        {
            await scheduler.DeleteJob(jobKey);
            _logger.LogDebug("ScheduleCleanupJob already scheduled -> JobKey=[{jobKey}] -> remove the old job and schedule the new one", jobKey);
        }

        // Minutes between cleanup runs. The check in StartAsync means this is always positive
        // here.
        var executionTime = _ndovServicesSettings.RepeatCleanupOldDataMin;
        // The first run is one full interval after the current local time, not immediately. With
        // 60, it runs an hour from now and then hourly.
        var nextDateTime = new DateTimeOffset(DateTime.Now.AddMinutes(executionTime));
        _logger.LogDebug("ScheduleCleanupJob scheduled every [{executionTime}] minute -> [{jobKey}]", executionTime, jobKey);
        var trigger = TriggerBuilder.Create()
            .WithIdentity($"{jobKey}_trgr")
            .StartAt(nextDateTime)
            .WithSchedule(SimpleScheduleBuilder.RepeatMinutelyForever(executionTime)
                .WithMisfireHandlingInstructionNextWithRemainingCount()) // If missed, skip to the next interval
            .Build();

        await scheduler.ScheduleJob(cleanupJob, trigger);
    }
    
    /// <summary>
    /// Creates the scheduler once, keyed by this class's name, and returns the cached instance
    /// afterwards.
    /// </summary>
    private IScheduler GetScheduler() => _scheduler ?? (_scheduler = SchedulerProviderService.GetScheduler(nameof(NdovSchedulerBackgroundWorkerService)));
}
