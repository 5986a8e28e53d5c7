/*
 * Imports the static GTFS feed each time Quartz fires the job. Every run builds a fresh
 * ImportStaticGTFSTask from the injected services and the settings provider, then runs it with the
 * current lexicon rules and the operator's HasNdovInfo flag. Errors are logged and not rethrown.
 */
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Tasks;
using Prireto.Integration.GTFS.Interfaces;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Logging;
using Quartz;

namespace Prireto.Evnolia.Services.API.Services.Scheduler
{
	public class ImportStaticGtfsJob : IJob
	{
		private IGTFSServices _gtfsServices;
		private IGtfsStaticImporter _gtfsStaticImporter;
		private IGtfsStaticStore _gtfsStaticStore;
		private ILexiconMapProvider _lexiconMapProvider;
		private IGTFSServicesSettingsProvider _gtfsServicesSettingsProvider;
		private ILoggerFactory _loggerFactory;
		private readonly Prireto.Evnolia.Domain.Settings.OperatorInfoSettings _operatorInfoSettings;
		private readonly ILogger<ImportStaticGtfsJob> _logger;

		public ImportStaticGtfsJob(
			IGTFSServices gtfsServices,
			IGtfsStaticImporter gtfsStaticImporter,
			IGtfsStaticStore gtfsStaticStore,
			ILexiconMapProvider lexiconMapProvider,
			IGTFSServicesSettingsProvider gtfsServicesSettingsProvider,
			IOperatorInfoSettingsProvider operatorInfoSettingsProvider,
			ILoggerFactory loggerFactory)
		{
			_gtfsServices = gtfsServices;
			_gtfsStaticImporter = gtfsStaticImporter;
			_gtfsStaticStore = gtfsStaticStore;
			_lexiconMapProvider = lexiconMapProvider;
			_gtfsServicesSettingsProvider = gtfsServicesSettingsProvider;
			_loggerFactory = loggerFactory;

			// Operator settings are read once, at construction.
			_operatorInfoSettings = operatorInfoSettingsProvider.Get();

			_logger = _loggerFactory.CreateLogger<ImportStaticGtfsJob>();
		}

		public async Task Execute(IJobExecutionContext context)
		{
			_logger.LogInformation("Execute job to import GTFS static feed");

			try
			{
				// The job only holds dependencies; the task is created anew for each execution.
				var importStaticGtfsTask = new ImportStaticGTFSTask(_gtfsServices, _gtfsStaticStore, _gtfsStaticImporter, _gtfsServicesSettingsProvider, _loggerFactory);
				// The lexicon rules are read from the provider at run time, while HasNdovInfo
				// comes from the settings captured in the constructor.
				await importStaticGtfsTask.ExecuteAsync(_lexiconMapProvider.Rules, null, _operatorInfoSettings.HasNdovInfo);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error in importing GTFS static data with message: [{errorMessage}]", ex.Message);
			}
		}
	}
}
