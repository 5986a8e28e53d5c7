/*
 * Registers the GTFS import jobs with a Quartz scheduler when the host starts. StartAsync waits
 * one second and starts a refresh of the static GTFS store if the store allows one. It then
 * schedules up to four jobs in order: the static import (daily at midnight in the operator's time
 * zone, unless disabled), the realtime import (every RepeatRealtimeDownloadIntervalSec seconds),
 * the alert import (every RepeatAlertDownloadIntervalMin minutes), and, when its interval is
 * positive, the cleanup of old realtime data. Each Build method gives its job an identity in the
 * main group, and the matching Schedule method replaces any job already stored under that key
 * before attaching a new trigger. All scheduling goes through one scheduler that GetScheduler
 * obtains lazily.
 */
using Prireto.Common.Scheduler.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Provider;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.Scheduler;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using Quartz;
using T = System.Threading.Tasks;
using System;
using System.Threading;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Hosting;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Integration.GTFS.Interfaces;

namespace Prireto.Evnolia.Services.API.Services
{
    /// <summary>
    /// Because this implements IHostedService directly, the host awaits StartAsync during startup,
    /// so the one-second delay and any ten-second error pause hold up startup.
    /// </summary>
    public class GtfsBackgroundWorkerService : IHostedService
    {
        private ILexiconMapProvider _lexiconMapProvider;
        private ISchedulerProviderService _schedulerProviderService;
        private IGtfsStaticStore _gtfsStaticStore;

        private readonly ILogger<GtfsBackgroundWorkerService> _logger;
        /// <summary>
        /// The three settings objects are read once, in the constructor.
        /// </summary>
        private readonly GTFSServicesSettings _gtfsServicesSettings;
        private readonly GTFSOperatorSettings _gtfsOperatorSettings;
        private readonly OperatorInfoSettings _operatorInfoSettings;

        /// <summary>
        /// Cached by GetScheduler and null until the first job is scheduled.
        /// </summary>
        private IScheduler _scheduler;

        public GtfsBackgroundWorkerService(ISchedulerProviderService schedulerProviderService, IGtfsStaticStore gtfsStaticStore, ILexiconMapProvider lexiconMapProvider, IGTFSServicesSettingsProvider gtfsServicesSettingsProvider, IGTFSOperatorSettingsProvider gtfsOperatorSettingsProvider, IOperatorInfoSettingsProvider operatorInfoSettingsProvider, ILoggerFactory loggerFactory)
        {
            _schedulerProviderService = schedulerProviderService;
            _gtfsStaticStore = gtfsStaticStore;
            _lexiconMapProvider = lexiconMapProvider;
            _logger = loggerFactory.CreateLogger<GtfsBackgroundWorkerService>();
            _gtfsServicesSettings = gtfsServicesSettingsProvider.Get();
            _gtfsOperatorSettings = gtfsOperatorSettingsProvider.Get();
            _operatorInfoSettings = operatorInfoSettingsProvider.Get();
        }

        public async T.Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogInformation("GtfsBackgroundWorkerService.StartAsync");

                //wait for a while before starting the import. this is to avoid deadlock on AccessTransitProvider deadlock problem during startup
                await T.Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);

                // The refresh starts only when TryStartRefresh grants it. Its returned task is not
                // awaited, so scheduling continues while the refresh proceeds.
                if (_gtfsStaticStore.TryStartRefresh())
                    _gtfsStaticStore.RefreshAsync(_lexiconMapProvider.Rules, _operatorInfoSettings.HasNdovInfo);

                //disables application of GTFS-static
                if (!_gtfsServicesSettings.DisableImportStaticJob)
                {
                    var jobStatic = BuildStaticJob();
                    await ScheduleStaticJob(jobStatic);
                }

                // The realtime and alert jobs are always scheduled; only the static and cleanup
                // jobs depend on settings.
                var jobRealtime = BuildRealtimeJob();
                await ScheduleRealtimeJob(jobRealtime);

                var jobAlert = BuildAlertJob();
                await ScheduleAlertJob(jobAlert);

                // A value of 0 or less leaves the cleanup job unscheduled.
                if (_gtfsServicesSettings.RepeatOldRealtimeCleanupIntervalMin > 0)
                {
                    var jobCleanupOldRealtime = BuildCleanupOldRealtimeJob();
                    await ScheduleCleanupOldRealtimeJob(jobCleanupOldRealtime);
                }
            }
            catch (NpgsqlException ex) when (ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase))
            {
                // This exception is not rethrown: after a ten-second pause StartAsync returns
                // normally and the host keeps starting, but any jobs after the failing step stay
                // unscheduled. The filter matches the message case-insensitively, so both
                // "Timeout" and "timeout" qualify.
                _logger.LogWarning("DB connection pool exhausted: {Message}", ex.Message);
                await T.Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            }
            catch (Exception ex)
            {
                // Any other exception is logged, then delayed ten seconds and rethrown, so the
                // failure reaches the host's startup.
                _logger.LogError(ex, "Unhandled exception in background worker");
                await T.Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                throw;
            }
        }

        public async T.Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("GtfsBackgroundWorkerService.StopAsync");

            try
            {
                _logger.LogInformation("DisconnectAsync");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to disconnect GtfsBackgroundWorkerService {exceptionMessage}", e.Message);
            }

            // The delay honours the shutdown token; if that token is cancelled, Delay throws
            // instead of waiting the full second.
            await T.Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        }

        private IJobDetail BuildRealtimeJob()
        {
            // The job identity is the name GTFSRealtimeJob in the group main, and
            // ScheduleRealtimeJob uses this key to find an earlier copy.
            var job = JobBuilder.Create<ImportRealtimeGtfsJob>()
                .WithIdentity("GTFSRealtimeJob", "main")
                .Build();

            return job;
        }

        private async T.Task ScheduleRealtimeJob(IJobDetail realtimeJob)
        {
            var scheduler = GetScheduler();

            var jobKey = realtimeJob.Key;
            // ScheduleJob rejects a job whose key is already stored, so an existing copy is
            // deleted first; DeleteJob also removes that job's triggers.
            var checkExist = await scheduler.CheckExists(jobKey);
            if (checkExist)
            {
                await scheduler.DeleteJob(jobKey);
                _logger.LogDebug("ScheduleRealtimeJob already scheduled -> JobKey=[{jobKey}] -> remove the old job and schedule the new one", jobKey);
            }

            // With an interval of 30, the trigger fires at once (StartNow) and then every 30
            // seconds. The trigger name is the job key's text plus _trgr, and Quartz prints a key
            // as group.name, which gives main.GTFSRealtimeJob_trgr. On a misfire the trigger skips
            // the missed firings and waits for its next scheduled time.
            var jobTime = _gtfsServicesSettings.RepeatRealtimeDownloadIntervalSec;
            _logger.LogDebug("ScheduleRealtimeJob scheduled every [{executionTime}] second -> [{jobKey}]", jobTime, jobKey);

            // Trigger the job to run now, and then repeat every x second/min/hour
            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity(jobKey + "_trgr")
                .StartNow()
                .WithSchedule(SimpleScheduleBuilder.RepeatSecondlyForever(_gtfsServicesSettings.RepeatRealtimeDownloadIntervalSec)
                    .WithMisfireHandlingInstructionNextWithRemainingCount())
                .Build();

            await scheduler.ScheduleJob(realtimeJob, trigger);
        }

        private IJobDetail BuildAlertJob()
        {
            var job = JobBuilder.Create<ImportAlertGtfsJob>()
                .WithIdentity("GTFSAlertJob", "main")
                .Build();

            return job;
        }

        private async T.Task ScheduleAlertJob(IJobDetail alertJob)
        {
            var scheduler = GetScheduler();

            var jobKey = alertJob.Key;
            var checkExist = await scheduler.CheckExists(jobKey);
            if (checkExist)
            {
                await scheduler.DeleteJob(jobKey);
                _logger.LogDebug("ScheduleAlertJob already scheduled -> JobKey=[{jobKey}] -> remove the old job and schedule the new one", jobKey);
            }

            // Follows the realtime pattern but counts in minutes: a value of 5 fires at once and
            // then every 5 minutes, with a trigger named main.GTFSAlertJob_trgr.
            var jobTime = _gtfsServicesSettings.RepeatAlertDownloadIntervalMin;
            _logger.LogDebug("ScheduleAlertJob scheduled every [{executionTime}] minute -> [{jobKey}]", jobTime, jobKey);

            // Trigger the job to run now, and then repeat every x second/min/hour
            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity(jobKey + "_trgr")
                .StartNow()
                .WithSchedule(SimpleScheduleBuilder.RepeatMinutelyForever(jobTime)
                    .WithMisfireHandlingInstructionNextWithRemainingCount())
                .Build();

            await scheduler.ScheduleJob(alertJob, trigger);
        }

        private IJobDetail BuildStaticJob()
        {
            var job = JobBuilder.Create<ImportStaticGtfsJob>()
                .WithIdentity("GTFSStaticJob", "main")
                .Build();

            return job;
        }

        private async T.Task ScheduleStaticJob(IJobDetail staticJob)
        {
            var scheduler = GetScheduler();

            var jobKey = staticJob.Key;
            // Uses the same delete-then-schedule step as the other jobs, so a second call never
            // collides on the GTFSStaticJob key.
            var checkExist = await scheduler.CheckExists(jobKey);
            if (checkExist)
            {
                await scheduler.DeleteJob(jobKey);
                _logger.LogDebug("ScheduleStaticJob already scheduled -> JobKey=[{jobKey}] -> remove the old job and schedule the new one", jobKey);
            }

            //Schedule daily at 00:00 AM
            _logger.LogDebug("ScheduleStaticJob scheduled every day at 00:00 AM -> [{jobKey}]", jobKey);
            // A daily time-interval trigger with a 24-hour interval starting at 00:00 fires once a
            // day at midnight in the operator's time zone. TZConvert resolves the configured zone
            // id, whether it is an IANA or a Windows id. There is no StartNow, so the first run
            // waits for the next midnight.
            ITrigger trigger = TriggerBuilder.Create().WithIdentity(jobKey + "_trgr")
                .WithDailyTimeIntervalSchedule(s => s.WithIntervalInHours(24)
                    .StartingDailyAt(new TimeOfDay(0, 0))
                    .InTimeZone(TimeZoneConverter.TZConvert.GetTimeZoneInfo(_gtfsOperatorSettings.TimeZoneInfo)))
                .Build();

            await scheduler.ScheduleJob(staticJob, trigger);
        }

        private IJobDetail BuildCleanupOldRealtimeJob()
        {
            var job = JobBuilder.Create<CleanupOldRealtimeGtfsJob>()
                .WithIdentity("GTFSCleanupOldRealtimeJob", "main")
                .Build();

            return job;
        }

        private async T.Task ScheduleCleanupOldRealtimeJob(IJobDetail cleanupOldRealtimeJob)
        {
            var scheduler = GetScheduler();

            var jobKey = cleanupOldRealtimeJob.Key;
            var checkExist = await scheduler.CheckExists(jobKey);
            if (checkExist)
            {
                await scheduler.DeleteJob(jobKey);
                _logger.LogDebug("ScheduleCleanupOldRealtimeJob already scheduled -> JobKey=[{jobKey}] -> remove the old job and schedule the new one", jobKey);
            }

            var jobTime = _gtfsServicesSettings.RepeatOldRealtimeCleanupIntervalMin;

            // The first run is one interval away and is computed from local time. With 60, it
            // starts 60 minutes after scheduling and then repeats every 60 minutes, unlike the
            // realtime and alert jobs, which fire at once.
            var jobOffset = new DateTimeOffset(DateTime.Now.AddMinutes(jobTime));
            _logger.LogDebug("ScheduleCleanupOldRealtimeJob scheduled every [{executionTime}] minute -> [{jobKey}]", jobTime, jobKey);

            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity(jobKey + "_trgr")
                .StartAt(jobOffset)
                .WithSchedule(SimpleScheduleBuilder.RepeatMinutelyForever(jobTime)
                    .WithMisfireHandlingInstructionNextWithRemainingCount())
                .Build();

            await scheduler.ScheduleJob(cleanupOldRealtimeJob, trigger);
        }

        private IScheduler GetScheduler()
        {
            // Fetched once by this class's name from the provider and then reused for every later
            // job.
            if (_scheduler == null)
            {
                _scheduler = _schedulerProviderService.GetScheduler(nameof(GtfsBackgroundWorkerService));
            }

            return _scheduler;
        }
    }
}
