/*
 * Pushes AVMS payloads to devices. It starts loading Fortigate VPN connection info when NDOV
 * settings enable AVMS sending; otherwise it uses an already-completed error response. While that
 * load runs, it builds the device task list, either from display configurations or from the
 * "AvmsTaskDataList" configuration section. If the connection info cannot be loaded, it logs a
 * warning and stops. Otherwise the list and the connections go to the feeder's PushAsync under a
 * token that is cancelled by the timeout or by the scheduler.
 */
using Prireto.Common.Core;
using Prireto.Integration.Fortigate.Interfaces;
using Prireto.Integration.NDOV.Interfaces;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Extensions;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Quartz;
using System.Diagnostics;

namespace Prireto.Evnolia.Services.API.Services.Scheduler
{
	/// <summary>
	/// Prevents overlapping runs when a push takes longer than the trigger interval.
	/// </summary>
	[DisallowConcurrentExecution]
	public class SendNdovAvmsPayloadJob : IJob
    {
		private IFortigateServices _fortigateServices;
		private IAvmsFeederServices _avmsFeederServices;
        private IDisplayConfigurationProvider _displayConfigurationProvider;
        private readonly Prireto.Evnolia.Domain.Settings.AvmsConfigSettings _avmsConfigSettings;
		private readonly Prireto.Integration.NDOV.Domain.NdovServicesSettings _ndovServicesSettings;
		private readonly Prireto.Evnolia.Domain.Settings.OperatorInfoSettings _operatorInfoSettings;
		private readonly ILogger<SendNdovAvmsPayloadJob> _logger;

        public SendNdovAvmsPayloadJob(
			IFortigateServices fortigateServices,
			IAvmsFeederServices avmsFeederServices,
			IDisplayConfigurationProvider displayConfigurationProvider,
			IAvmsConfigSettingsProvider avmsConfigSettingsProvider,
            INdovServicesSettingsProvider ndovServicesSettingsProvider,
			IOperatorInfoSettingsProvider operatorInfoSettingsProvider,
			ILoggerFactory loggerFactory)
        {
			_fortigateServices = fortigateServices;
			_avmsFeederServices = avmsFeederServices;
            _displayConfigurationProvider = displayConfigurationProvider;
            // All three settings objects are captured once, at construction.
            _avmsConfigSettings = avmsConfigSettingsProvider.Get();
            _ndovServicesSettings = ndovServicesSettingsProvider.Get();
            _operatorInfoSettings = operatorInfoSettingsProvider.Get();

			_logger = loggerFactory.CreateLogger<SendNdovAvmsPayloadJob>();
		}

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                _logger.LogInformation("SendNdovAvmsPayloadJob start");
                var stopwatch = Stopwatch.StartNew();

                // Twice the configured AVMS timeout; for example, TimeoutSeconds of 15 gives 30
                // seconds before the linked token is cancelled.
                var timeout = TimeSpan.FromSeconds(_avmsConfigSettings.TimeoutSeconds * 2);

                // Linked to the scheduler token, so either a scheduler shutdown or the timeout
                // cancels the Fortigate load and the push.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
                cts.CancelAfter(timeout);
                // The load starts here and is awaited only after the task list is built, so both
                // happen at the same time. When sending is disabled, the completed error response
                // makes the job return at the success check without pushing.
                var fortigateDataLoadTask = _ndovServicesSettings.SendAvmsPayload ? _fortigateServices.LoadConnectionInfoAsync(cts.Token) : Task.FromResult(Response<IList<Prireto.Integration.Fortigate.Domain.VPNConnection>>.Error("AVMS feeder not running", nameof(Execute)));


				List<AvmsDeviceTaskData> avmsTaskDataList;
				// In dynamic mode, each display configuration is converted with ToApi and then
				// ToAvmsDeviceTask, using the operator key and the default device password.
				if (_avmsFeederServices.IsDynamicFeederConfig())
                {
	                avmsTaskDataList = _displayConfigurationProvider.DisplayConfigurations
		                .Select(item => item.ToApi().ToAvmsDeviceTask(_operatorInfoSettings.Key, _operatorInfoSettings.DefaultDevicePassword)).ToList();
                }
                else
                {
	                // In static mode, the list is bound from the "AvmsTaskDataList" section of the
	                // application configuration.
	                var configuration = Prireto.Common.Core.Configuration.ConfigurationHelper.Get();
	                avmsTaskDataList = configuration.GetSection("AvmsTaskDataList").Get<List<AvmsDeviceTaskData>>();
                }

				var fortigateDataLoadResult = await fortigateDataLoadTask;
                // A failed load ends the run before anything is pushed, and the stopwatch time is
                // not logged.
                if (!fortigateDataLoadResult.IsSuccess)
                {
	                _logger.LogWarning("Failed to get Fortigate data. [{message}]", fortigateDataLoadResult.Message);
					return;
                }

                // The third argument is passed as null; the same token also bounds the push.
                await _avmsFeederServices.PushAsync(avmsTaskDataList, fortigateDataLoadResult.Value, null, cts.Token);

				stopwatch.Stop();
				_logger.LogInformation("SendNdovAvmsPayloadJob elapsed in [{elapsed}] ms", stopwatch.ElapsedMilliseconds);

			}
            catch (Exception ex)
            {
                // Cancellation and all other exceptions end up here and are logged, not rethrown.
                _logger.LogError(ex, "SendNdovAvmsPayloadJob -> Error in importing GTFS realtime data with message: [{errorMessage}]", ex.Message);
            }

        }
    }
}
