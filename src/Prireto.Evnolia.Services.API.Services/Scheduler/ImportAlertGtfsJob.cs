using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Tasks;
using Prireto.Integration.GTFS.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Logging;
using Quartz;
using System.Diagnostics;

namespace Prireto.Evnolia.Services.API.Services.Scheduler
{
    /// <summary>
    /// Quartz job for importing GTFS real-time alert data at regular intervals.
    /// </summary>
    [DisallowConcurrentExecution]
    public class ImportAlertGtfsJob : IJob
    {
		private IGTFSServices _gtfsServices;
		private IGTFSRealTimeDataWriteServices _gtfsRealTimeDataWriteServices;
		private IGtfsRealtimeStateWriter _gtfsRealtimeStateWriter;
		private IGtfsApiStore _gtfsApiStore;
		private IGtfsStaticStore _gtfsStaticStore;
		private ILoggerFactory _loggerFactory;
		private readonly ILogger<ImportAlertGtfsJob> _logger;

		/// <summary>
		/// Initializes a new instance of the ImportAlertGtfsJob class.
		/// </summary>
		/// <param name="gtfsServices">The GTFS services instance.</param>
		/// <param name="gtfsRealTimeDataWriteServices">The GTFS real-time data write services instance.</param>
		/// <param name="gtfsRealtimeStateWriter">The GTFS real-time state writer instance.</param>
		/// <param name="gtfsApiStore">The GTFS API store instance.</param>
		/// <param name="gtfsStaticStore">The GTFS static store instance.</param>
		/// <param name="loggerFactory">The logger factory instance.</param>
		public ImportAlertGtfsJob(
			IGTFSServices gtfsServices,
			IGTFSRealTimeDataWriteServices gtfsRealTimeDataWriteServices,
			IGtfsRealtimeStateWriter gtfsRealtimeStateWriter,
			IGtfsApiStore gtfsApiStore,
			IGtfsStaticStore gtfsStaticStore,
			ILoggerFactory loggerFactory)
		{
			_gtfsServices = gtfsServices;
			_gtfsRealTimeDataWriteServices = gtfsRealTimeDataWriteServices;
			_gtfsRealtimeStateWriter = gtfsRealtimeStateWriter;
			_gtfsApiStore = gtfsApiStore;
			_gtfsStaticStore = gtfsStaticStore;
			_loggerFactory = loggerFactory;

			_logger = _loggerFactory.CreateLogger<ImportAlertGtfsJob>();
		}

		/// <summary>
		/// Executes the GTFS alert import job.
		/// </summary>
		/// <param name="context">The job execution context.</param>
		public async Task Execute(IJobExecutionContext context)
		{
			try
			{
				// The stopwatch starts before the readiness wait, so the logged elapsed time
				// includes waiting for the static store.
				var stopwatch = Stopwatch.StartNew();

				// Alerts are imported only once the static GTFS data is ready.
				await _gtfsStaticStore.WaitUntilReadyAsync();

				_logger.LogInformation("ImportAlertGtfsJob start");

				var timeout = TimeSpan.FromMinutes(1);
				using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
				cts.CancelAfter(timeout);

				var importAlertGtfsTask = new ImportAlertGtfsTask(
					_gtfsServices,
					_gtfsRealTimeDataWriteServices,
					_gtfsRealtimeStateWriter,
					_loggerFactory);

				// The task receives the one-minute limit as a TimeSpan.
				await importAlertGtfsTask.ExecuteAsync(timeout);

				// The refresh runs only after a successful import. If the import throws, the API
				// store keeps its previous alerts.
				_gtfsApiStore.RefreshAlerts();

				stopwatch.Stop();
				_logger.LogInformation("ImportAlertGtfsJob elapsed in [{elapsed}] ms", stopwatch.ElapsedMilliseconds);
			}
			catch (Exception ex)
			{
				// Errors are logged and not rethrown, so the failure reaches only the log, not
				// Quartz.
				_logger.LogError(ex, "ImportAlertGtfsJob -> Error in importing GTFS realtime data with message: [{errorMessage}]", ex.Message);
			}
		}
	}
}
