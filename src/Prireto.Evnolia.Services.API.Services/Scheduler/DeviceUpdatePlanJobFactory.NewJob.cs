/*
 * Builds the jobs that the update plan scheduler runs, giving each the services it needs. The
 * constructor passes the network command factory and logger factory to the class's other
 * constructor and keeps the data and MQTT services itself. NewJob then picks the job from the type
 * in the fired trigger's job detail.
 */
using Microsoft.Extensions.Logging;
using Prireto.Common.Network.Interfaces;
using Prireto.Integration.MQTT.Interfaces;
using Prireto.Evnolia.DataAccess.Interfaces;
using Quartz;
using Quartz.Spi;

namespace Prireto.Evnolia.Services.API.Services.Scheduler;

/// <summary>Builds the device info request and device config update jobs of the update plan scheduler.</summary>
public partial class DeviceUpdatePlanJobFactory
{
    private readonly IDeviceConfigDataServices _deviceConfigDataServices;
    private readonly IMqttCommandRequestFactory _mqttCommandRequestFactory;

    public DeviceUpdatePlanJobFactory(IDeviceConfigDataServices deviceConfigDataServices, INetworkCommandFactory networkCommandFactory,
        IMqttCommandRequestFactory mqttCommandRequestFactory, ILoggerFactory loggerFactory)
        : this(networkCommandFactory, loggerFactory)
    {
        _deviceConfigDataServices = deviceConfigDataServices;
        _mqttCommandRequestFactory = mqttCommandRequestFactory;
    }

    /// <summary>
    /// Only DeviceInfoRequestJob gets the MQTT request factory; any other job type, whatever it is,
    /// becomes a DeviceConfigUpdateJob.
    /// </summary>
    public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler) =>
        bundle.JobDetail.JobType == typeof(DeviceInfoRequestJob)
            ? new DeviceInfoRequestJob(_deviceConfigDataServices, _networkCommandFactory, _mqttCommandRequestFactory, _loggerFactory)
            : new DeviceConfigUpdateJob(_deviceConfigDataServices, _networkCommandFactory, _loggerFactory);
}
