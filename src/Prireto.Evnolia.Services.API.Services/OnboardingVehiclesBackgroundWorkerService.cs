/*
 * Registers a recurring Quartz job when the host starts. StartAsync waits one second, builds the
 * job under a fixed identity and hands it to ScheduleJob. ScheduleJob replaces any job with the
 * same key and adds a trigger that repeats every RepeatUpdateIntervalMinute minutes, starting one
 * interval from now. The scheduler is fetched on first use and cached in _scheduler. StopAsync
 * only logs and waits one second.
 */
using System.Threading;
using System.Threading.Tasks;
using Prireto.Common.Scheduler.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.Scheduler;
using Prireto.Evnolia.Domain.Settings;
using Npgsql;
using Quartz;
using Microsoft.Extensions.Logging;
using Prireto.Evnolia.Services.API.Services.Utils;

namespace Prireto.Evnolia.Services.API.Services;

public class OnboardingVehiclesBackgroundWorkerService : Microsoft.Extensions.Hosting.IHostedService
{
    private  ISchedulerProviderService _schedulerProviderService;
    private readonly ILogger<OnboardingVehiclesBackgroundWorkerService> _logger;
    private readonly OnboardingInfoSettings _onboardingInfoSettings;
    private IScheduler _scheduler; 


    public OnboardingVehiclesBackgroundWorkerService(
        ISchedulerProviderService schedulerProviderService,
        IOnboardingInfoSettingsProvider onboardingInfoSettingsProvider,
        ILoggerFactory loggerFactory
    )
    {
        _schedulerProviderService = schedulerProviderService;
        _logger = loggerFactory.CreateLogger<OnboardingVehiclesBackgroundWorkerService>();
        // Settings are read once here, so interval changes take effect only when a new instance
        // starts.
        _onboardingInfoSettings = onboardingInfoSettingsProvider.Get();
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("OnboardingVehiclesBackgroundWorkerService.StartAsync");

            await Task.Delay(TimeSpan.FromSeconds(1),cancellationToken);

            var job = BuildJob();
            await ScheduleJob(job);
        }
        catch (Npgsql.NpgsqlException ex) when (ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase))
        {
            // Application database connection pool exhausted
            _logger.LogWarning("DB connection pool exhausted: {Message}", ex.Message);
            await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);

        }
        catch (Exception e)
        {
            _logger.LogError(e, "Unhandled exception in background worker");
            await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            // Other exceptions are rethrown after the delay, so the host sees the startup failure.
            throw;
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("OnboardingVehiclesBackgroundWorkerService.StopAsync");
        try
        {
            _logger.LogInformation("DisconnectAsync");
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to disconnect OnboardingVehiclesBackgroundWorkerService {exceptionMessage}", exception.Message);
        }

        await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
    }

    private IJobDetail BuildJob()
    {
        var job = JobBuilder.Create<UpdateOnboardingVehiclesJob>()
            .WithIdentity("UpdateOnboardingVehiclesJob", "main")
            .Build();

        return job;
    }
    
    private async Task ScheduleJob(IJobDetail updateOnboardingVehiclesJob)
    {
        var scheduler = GetScheduler();
        var jobKey = updateOnboardingVehiclesJob.Key;
        // Deleting first lets the job be registered again with the current interval, because
        // scheduling a job whose key already exists fails.
        if (await scheduler.CheckExists(jobKey))
        {
            await scheduler.DeleteJob(jobKey);
            _logger.LogDebug("ScheduleUpdateOnboardingVehiclesJob already scheduled -> JobKey=[{jobKey}] -> remove the old job and schedule the new one", jobKey);
        }

        // With an interval of 5 and a local time of 10:00, the first run is at 10:05 and then
        // every 5 minutes. If the setting is 0 or negative, the start time is now or earlier and
        // the repeat call cannot build a valid schedule.
        var startAt = new DateTimeOffset(DateTime.Now.AddMinutes(_onboardingInfoSettings.RepeatUpdateIntervalMinute));
            
        _logger.LogDebug("ScheduleUpdateOnboardingVehiclesJob scheduled every [{executionTime}] minute -> [{jobKey}]", _onboardingInfoSettings.RepeatUpdateIntervalMinute, jobKey);

        var trigger = TriggerBuilder.Create()
            .WithIdentity(jobKey + "_trgr")
            .StartAt(startAt)
            .WithSchedule(SimpleScheduleBuilder.RepeatMinutelyForever(_onboardingInfoSettings.RepeatUpdateIntervalMinute))
            .Build();
        
        await scheduler.ScheduleJob(updateOnboardingVehiclesJob, trigger);
    }

    private IScheduler GetScheduler()
    {
        // The first scheduler returned, looked up by this class's name, is reused for every later
        // call.
        _scheduler ??= _schedulerProviderService.GetScheduler(nameof(OnboardingVehiclesBackgroundWorkerService));
        return _scheduler;
    }
}
