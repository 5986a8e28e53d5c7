/*
 * Reads dummy-data settings, turns each configured vehicle into device task data, and starts one
 * background loop per vehicle that repeatedly builds a push task and sends generated AVMS data to
 * that device. The public method returns once the loops are started and does not wait for them.
 */
using Prireto.Common.Network.Interfaces;
using Prireto.Integration.MQTT.Interfaces;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.Tasks;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services
{
    public class AvmsDummyDataService : IAvmsDummyDataService
    {
        private readonly IAvmsGeneratorServices _avmsGeneratorServices;
        private readonly INetworkCommandFactory _networkCommandFactory;
        private readonly IMqttCommandRequestFactory _mqttCommandRequestFactory;
        private readonly IAvmsTaskDummyDataSettingsProvider _settingsProvider;
        private readonly ILogger<AvmsDummyDataService> _logger;
        private readonly ILoggerFactory _loggerFactory;

        public AvmsDummyDataService(
            IAvmsGeneratorServices avmsGeneratorServices,
            INetworkCommandFactory networkCommandFactory,
            IMqttCommandRequestFactory mqttCommandRequestFactory,
            IAvmsTaskDummyDataSettingsProvider settingsProvider,
            ILoggerFactory loggerFactory)
        {
            _avmsGeneratorServices = avmsGeneratorServices;
            _networkCommandFactory = networkCommandFactory;
            _mqttCommandRequestFactory = mqttCommandRequestFactory;
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<AvmsDummyDataService>();
            _settingsProvider = settingsProvider;
        }
        

        public async Task GenerateAndPushDummyDataAsync()
        {
            try
            {
                var settings = _settingsProvider.Get();

                // A missing vehicle list gives an empty list and so no loops, and each null field
                // becomes an empty string before it reaches the push task.
                var devices = settings.VehicleList?
                    .Select(v => new AvmsDeviceTaskData
                    {
                        OperatorKey = v.OperatorKey ?? string.Empty,
                        VehicleLabel = v.VehicleLabel ?? string.Empty,
                        TargetDeviceUserName = v.TargetDeviceUserName ?? string.Empty,
                        TargetDeviceIp = v.TargetDeviceIp ?? string.Empty,
                        WorkingDir = v.WorkingDir ?? string.Empty,
                        Password = v.Password ?? string.Empty
                    })
                    .ToList() ?? new List<AvmsDeviceTaskData>();

                foreach (var item in devices)
                {
                    // The discarded task is never awaited, so vehicles run in parallel and an
                    // exception escaping this lambda is not caught by the outer handler.
                    _ = Task.Run(async () =>
                   {
                       // Runs TotalDummyData times; zero or a negative count runs nothing.
                       for (int i = 0; i < settings.TotalDummyData; i++)
                       {
                           try
                           {
                               // The same item is relabelled on each pass, so with TotalDummyData
                               // 3 the pushes are labelled DUMMY-0, DUMMY-1 and DUMMY-2, replacing
                               // the configured label.
                               item.VehicleLabel = $"DUMMY-{i}";
                               var generateAvmsDataAndPushToDeviceTask = new GenerateAvmsDataAndPushToDeviceTask(_avmsGeneratorServices, _networkCommandFactory, _mqttCommandRequestFactory, item, _loggerFactory);
                               generateAvmsDataAndPushToDeviceTask.PushAvmsDummy();
                           }
                           catch (Exception ex)
                           {
                               // Logging and going on keeps one failed push from ending the rest
                               // of that vehicle's passes.
                               _logger.LogError(ex, "Error in GenerateAndPushDummyDataAsync: {exceptionMessage}", ex.Message);
                           }

                           // Waits after every pass, the last one included; a null WaitingSecond
                           // means 60 seconds, so 3 passes take about three minutes per vehicle.
                           await Task.Delay(TimeSpan.FromSeconds(settings.WaitingSecond ?? 60));
                       }
                   });

                }
            }
            catch (Exception ex)
            {
                // Reached only by failures while reading settings, building the device list or
                // starting the loops.
                _logger.LogError(ex, "Error in GenerateAndPushDummyDataAsync: {exceptionMessage}", ex.Message);
            }
        }
    }
}
