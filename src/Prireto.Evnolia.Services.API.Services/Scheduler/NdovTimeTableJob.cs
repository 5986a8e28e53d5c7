/*
 * Imports the NDOV time table through an ImportTimeTableTask. When that succeeds, it rebuilds the
 * routes and stops of the static GTFS store using the current lexicon rules. A failed import
 * result is logged as a warning, and any exception is logged as an error; neither is rethrown.
 */
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.NDOV.DataAccess.Interfaces;
using Prireto.Integration.NDOV.DataAccess.Tasks;
using Prireto.Integration.NDOV.Interfaces;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Logging;
using Quartz;

namespace Prireto.Evnolia.Services.API.Services.Scheduler
{
    public class NdovTimeTableJob : IJob
    {
        private INdovServices _ndovServices;
        private INdovDataWriteServices _ndovDataWriteServices;
        private IGtfsStaticStore _gtfsStaticStore;
        private ILexiconMapProvider _lexiconMapProvider;
        private ILoggerFactory _loggerFactory;
        private readonly ILogger<NdovTimeTableJob> _logger;

        public NdovTimeTableJob(INdovServices services, INdovDataWriteServices dataWriteServices, IGtfsStaticStore gtfsStaticStore, ILexiconMapProvider lexiconMapProvider, ILoggerFactory loggerFactory)
        {
            _ndovServices = services;
            _ndovDataWriteServices = dataWriteServices;
            _loggerFactory = loggerFactory;
            _gtfsStaticStore = gtfsStaticStore;
            _lexiconMapProvider = lexiconMapProvider;

            _logger = _loggerFactory.CreateLogger<NdovTimeTableJob>();
        }

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                _logger.LogInformation("Execute job to import NDOV time table feed");

                var importTimeTableTask = new ImportTimeTableTask(_ndovServices, _ndovDataWriteServices, _loggerFactory);
                // A new task is built for each run and returns a result object instead of throwing
                // on failure.
                var importTimeTableResult = await importTimeTableTask.ExecuteAsync(false);
				// Returns early, so routes and stops in the GTFS store are updated only from a
				// successful import.
				if (!importTimeTableResult.IsSuccess)
				{
					_logger.LogWarning("NdovTimeTableJob - import did not succeed -> [{message}]", importTimeTableResult.Message);
					return;
				}

				// Routes are updated first and awaited before stops are updated; both use the same
				// rules and flag.
				await _gtfsStaticStore.UpdateRoutesAsync(_lexiconMapProvider.Rules, true);
				await _gtfsStaticStore.UpdateStopsAsync(_lexiconMapProvider.Rules, true);
			}
			catch (Exception ex)
            {
                _logger.LogError(ex, "Error on importing NDOV time table feed");
            }
        }
    }
}
