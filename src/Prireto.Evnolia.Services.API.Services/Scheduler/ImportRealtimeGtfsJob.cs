/*
 * Runs one GTFS real-time import per Quartz trigger. It registers and pulses the "GTFS-RT"
 * watchdog entry, waits until the static GTFS store is ready, then builds an
 * ImportRealtimeGtfsTask from the injected services. The task runs with a timeout derived from the
 * configured download interval and with the lexicon rules, and the API store is refreshed
 * afterwards. Exceptions raised inside the try block are logged and not rethrown.
 */
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Tasks;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Interfaces;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Logging;
using Quartz;
using System.Diagnostics;

namespace Prireto.Evnolia.Services.API.Services.Scheduler
{
    /// <summary>
    /// Quartz will not start a second run of this job while one is still executing, so slow imports
    /// delay the next trigger instead of overlapping it.
    /// </summary>
    [DisallowConcurrentExecution]
    public class ImportRealtimeGtfsJob : IJob
    {
        private IGTFSServices _gtfsServices;
        private IGTFSRealTimeDataWriteServices _gtfsRealTimeDataWriteServices;
        private IGtfsRealtimeStateWriter _gtfsRealtimeStateWriter;
        private IGtfsApiStore _gtfsApiStore;
        private IGtfsStaticStore _gtfsStaticStore;
        private ILexiconMapProvider _lexiconMapProvider;
        private ILoggerFactory _loggerFactory;
        private readonly GTFSServicesSettings _servicesSettings;
        private readonly ILogger<ImportRealtimeGtfsJob> _logger;

        public ImportRealtimeGtfsJob(
            IGTFSServices gtfsServices,
            IGTFSRealTimeDataWriteServices gtfsRealTimeDataWriteServices,
            IGTFSServicesSettingsProvider gtfsServicesSettingsProvider,
            IGtfsRealtimeStateWriter gtfsRealtimeStateWriter,
            IGtfsApiStore gtfsApiStore,
            IGtfsStaticStore gtfsStaticStore,
            ILexiconMapProvider lexiconMapProvider,
            ILoggerFactory loggerFactory)
        {
            _gtfsServices = gtfsServices;
            _gtfsRealTimeDataWriteServices = gtfsRealTimeDataWriteServices;
            _gtfsRealtimeStateWriter = gtfsRealtimeStateWriter;
            _gtfsApiStore = gtfsApiStore;
            _gtfsStaticStore = gtfsStaticStore;
            _lexiconMapProvider = lexiconMapProvider;
            _loggerFactory = loggerFactory;

            // Settings are read once, when the job instance is constructed.
            _servicesSettings = gtfsServicesSettingsProvider.Get();

            _logger = _loggerFactory.CreateLogger<ImportRealtimeGtfsJob>();
        }

		public async Task Execute(IJobExecutionContext context)
		{
			// Register pulse - must be first so the watchdog sees the job start time
			// from boot, even if GTFS init takes longer than the watchdog's GracePeriod.
			WatchdogPulseRegistry.Register("GTFS-RT");

			try
			{
				var stopwatch = Stopwatch.StartNew();
				// Marks the start of this run as activity for the "GTFS-RT" entry, before any
				// waiting on the static store.
				WatchdogPulseRegistry.Pulse("GTFS-RT");

				await _gtfsStaticStore.WaitUntilReadyAsync();

				_logger.LogInformation("ImportRealtimeGtfsJob start");

				// Twice the download interval; for example, an interval of 30 seconds gives a
				// 60-second timeout.
				var timeout = TimeSpan.FromSeconds(_servicesSettings.RepeatRealtimeDownloadIntervalSec * 2);
				using var cts = CancellationTokenSource.CreateLinkedTokenSource(
					context.CancellationToken);
				cts.CancelAfter(timeout);

				var importRealtimeGtfsTask = new ImportRealtimeGtfsTask(
					_gtfsServices,
					_gtfsRealTimeDataWriteServices,
					_gtfsRealtimeStateWriter,
					_loggerFactory);

				// The task receives the timeout value itself together with the current lexicon
				// rules.
				await importRealtimeGtfsTask.ExecuteAsync(timeout, _lexiconMapProvider.Rules);

				// Reached only when the import finished without throwing, so the API store is
				// refreshed only after a completed import.
				_gtfsApiStore.Refresh();

				stopwatch.Stop();
				_logger.LogInformation(
					"ImportRealtimeGtfsJob elapsed in [{elapsed}] ms",
					stopwatch.ElapsedMilliseconds);
			}
			catch (Exception ex)
			{
				_logger.LogError(
					ex,
					"ImportRealtimeGtfsJob -> Error in importing GTFS realtime data with message: [{errorMessage}]",
					ex.Message);
			}
		}
	}
}
