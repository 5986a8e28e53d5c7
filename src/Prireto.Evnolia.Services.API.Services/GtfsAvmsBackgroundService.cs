/*
 * Pushes AVMS device task data through the AVMS feeder in a single background run of ProcessAsync.
 * The device task list comes from one of two sources: when the feeder reports a dynamic
 * configuration, it is built from the display configurations held by the display configuration
 * provider; otherwise it is read from the AvmsTaskDataList configuration section. Sending only
 * happens when the SendAvmsPayload setting is on, and it needs Fortigate connection info first.
 * Train-to-LRV mappings are fetched only for operators with LRV info, and all three are handed to
 * PushAsync. An interlocked flag keeps overlapping ProcessAsync calls from running at the same
 * time.
 */
using Prireto.Common.Core;
using Prireto.Common.Core.Extensions;
using Prireto.Integration.Fortigate.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Provider;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Domain;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.DataAccess.PostgreSQL.Extensions;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Prireto.Common.Core.Configuration;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Interfaces;
using Prireto.Evnolia.DataAccess.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Services
{
    public class GtfsAvmsBackgroundService : BackgroundService
    {
        private IFortigateServices _fortigateServices;
        private IAvmsFeederServices _avmsFeederServices;
        private ILRVManagerServices _lrvManagerServices;
        private IGTFSDataReadContextFactory _gtfsDataReadContextFactory;
        private IGtfsStaticStore _gtfsStaticStore;
        private IDisplayConfigurationProvider _displayConfigurationProvider;
        private ILexiconMapProvider _lexiconMapProvider;

        /// <summary>
        /// Both settings objects are read from their providers once, in the constructor, so later
        /// changes are not seen by this instance.
        /// </summary>
        private readonly OperatorInfoSettings _operatorInfoSettings;
        private readonly GTFSServicesSettings _gtfsServicesSettings;
        private readonly ILogger<GtfsAvmsBackgroundService> _logger;

        /// <summary>
        /// Holds 0 when idle and 1 while ProcessAsync runs, and is only changed through
        /// Interlocked.Exchange.
        /// </summary>
        private int _isProcessing;

        public GtfsAvmsBackgroundService(IFortigateServices fortigateServices, IAvmsFeederServices avmsFeederServices, ILRVManagerServices lrvManagerServices, IGTFSDataReadContextFactory gtfsDataReadContextFactory, IGtfsStaticStore gtfsStaticStore, IDisplayConfigurationProvider displayConfigurationProvider, IOperatorInfoSettingsProvider operatorInfoSettingsProvider, IGTFSServicesSettingsProvider gtfsServicesSettingsProvider, ILexiconMapProvider lexiconMapProvider, ILoggerFactory loggerFactory)
        {
            _fortigateServices = fortigateServices;
            _avmsFeederServices = avmsFeederServices;
            _lrvManagerServices = lrvManagerServices;
            _gtfsDataReadContextFactory = gtfsDataReadContextFactory;
            _gtfsStaticStore = gtfsStaticStore;
            _displayConfigurationProvider = displayConfigurationProvider;
            _lexiconMapProvider = lexiconMapProvider;
            _operatorInfoSettings = operatorInfoSettingsProvider.Get();
            _gtfsServicesSettings = gtfsServicesSettingsProvider.Get();

            _logger = loggerFactory.CreateLogger<GtfsAvmsBackgroundService>();
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Linked to the host's stopping token, so stopping the host cancels the work; it is
            // disposed when ExecuteAsync returns after the task finishes.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            
            // StartNew with an async lambda yields a Task<Task>, and Unwrap turns it into a task
            // that completes only when ProcessAsync itself finishes. That is why WhenAll below
            // waits for the whole run rather than for its first await. DenyChildAttach and the
            // default scheduler keep the work on the thread pool.
            Task[] tasks = [Task.Factory.StartNew(() => ProcessAsync(linkedCts.Token), linkedCts.Token, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default).Unwrap()];
          
            await Task.WhenAll(tasks);
        }

        private async Task ProcessAsync(CancellationToken cancellationToken)
        {
            // Exchange returns the previous value, so a 1 means another run holds the flag and
            // this call leaves at once. The return sits before the try block so that the finally
            // does not clear a flag owned by the other run.
            if (Interlocked.Exchange(ref _isProcessing, 1) == 1)
                return;

            try
            {
                _logger.LogInformation("GTFS-RT finished imported");

                List<AvmsDeviceTaskData> avmsTaskDataList;
                if (_avmsFeederServices.IsDynamicFeederConfig())
                {
                    // Builds one device task per display configuration: each is converted to its
                    // API form and then given the operator key and the default device password.
                    avmsTaskDataList = _displayConfigurationProvider.DisplayConfigurations
                        .Select(item => item.ToApi().ToAvmsDeviceTask(_operatorInfoSettings.Key, _operatorInfoSettings.DefaultDevicePassword)).ToList();
                }
                else
                {
                    var configuration = ConfigurationHelper.Get();

                    // ConfigurationBinder yields null when the section is absent, and that null is
                    // passed on to PushAsync.
                    avmsTaskDataList = configuration.GetSection("AvmsTaskDataList").Get<List<AvmsDeviceTaskData>>();
                }

                if (_gtfsServicesSettings.SendAvmsPayload)
                {
                    // Connection info is required: on failure the run stops here, and the finally
                    // block still releases the flag.
                    var connectionInfoResponse = await _fortigateServices.LoadConnectionInfoAsync(cancellationToken);
                    if (!connectionInfoResponse.IsSuccess)
                    {
                        _logger.LogWarning("Failed to get Fortigate data. [{message}]", connectionInfoResponse.Message);
                        return;
                    }

                    // Stays null when the operator has no LRV info or when the lookup fails; the
                    // push goes ahead in both cases.
                    IDictionary<string, string> lrvList = null;
                    //if this operator has LRV info then fetch LRV data before pushing AVMS
                    if (_operatorInfoSettings.HasLrvInfo)
                    {
                        var lrvResponse = await _lrvManagerServices.GetTrainMappedToLrvAsync(cancellationToken);
                        if (lrvResponse.IsSuccess)
                            lrvList = lrvResponse.Value;
                    }

                    await _avmsFeederServices.PushAsync(avmsTaskDataList, connectionInfoResponse.Value, lrvList, cancellationToken);
                }
            }
            finally
            {
                // Resetting in finally means an exception or early return never leaves the flag at
                // 1, which would make every later call return at once.
                Interlocked.Exchange(ref _isProcessing, 0);
            }
        }
    }
}
