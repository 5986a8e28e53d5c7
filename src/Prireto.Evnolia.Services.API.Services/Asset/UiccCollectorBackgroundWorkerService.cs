/*
 * Hosted service that waits 15 seconds on host start, then registers the Quartz CollectUiccJob.
 * The job first fires one minute after registration and repeats every 3 hours with no end. Any job
 * already stored under the same key is deleted first, so a restart replaces the schedule instead
 * of clashing with it. Stopping only logs.
 */
using Prireto.Common.Scheduler.Interfaces;
using Prireto.Evnolia.Services.API.Services.Scheduler;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Quartz;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace Prireto.Evnolia.Services.API.Services.Asset
{
    public class UiccCollectorBackgroundWorkerService : IHostedService
    {
        readonly ILogger<UiccCollectorBackgroundWorkerService> _logger;
        private readonly ISchedulerProviderService _schedulerProviderService;

        /// <summary>
        /// Fetched lazily by GetScheduler and reused afterwards.
        /// </summary>
        private IScheduler _scheduler;

        public UiccCollectorBackgroundWorkerService(ISchedulerProviderService schedulerProviderService, ILoggerFactory loggerFactory)
        {
            _schedulerProviderService = schedulerProviderService;
            _logger = loggerFactory.CreateLogger<UiccCollectorBackgroundWorkerService>();
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("UiccCollectorBackgroundWorkerService.StartAsync");
            // Wait for 15 seconds before scheduling the UICC collection
            await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken);

            // If the host cancels during the wait, Task.Delay throws and nothing gets scheduled.
            // The job key, CollectUiccJob in group main, is what the existence check looks up.
            var job = JobBuilder.Create<CollectUiccJob>()
                .WithIdentity("CollectUiccJob", "main").Build();

            var scheduler = GetScheduler();
            // Quartz rejects scheduling a job whose key already exists. Deleting the job also
            // removes its triggers, so the trigger name can be reused.
            if (await scheduler.CheckExists(job.Key))
            {
                await scheduler.DeleteJob(job.Key);
            }
            // The first run comes about 75 seconds after StartAsync begins.
            var trigger = TriggerBuilder.Create()
                .WithIdentity("CollectUiccJob_trgr")
                .StartAt(DateTimeOffset.Now.AddMinutes(1))
                .WithSchedule(SimpleScheduleBuilder.RepeatHourlyForever(3))
                .Build();

            await scheduler.ScheduleJob(job, trigger);
            _logger.LogInformation("CollectUiccJob scheduled every 3 hours");
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("UiccCollectorBackgroundWorkerService.StopAsync");
            // StopAsync leaves the job with the scheduler.
            await Task.CompletedTask;

        }

        private IScheduler GetScheduler()
        {
            // Asks the provider for a scheduler named after this class only on the first call.
            _scheduler ??= _schedulerProviderService.GetScheduler(nameof(UiccCollectorBackgroundWorkerService));
            return _scheduler;
        }

    }

}
