/*
 * Quartz job factory that keeps the network command factory and logger factory it is given at
 * construction. Its ReturnJob does nothing, so jobs handed back to it are neither disposed nor
 * pooled here.
 */
using Prireto.Common.Network.Interfaces;
using Microsoft.Extensions.Logging;
using Quartz;
using Quartz.Spi;

namespace Prireto.Evnolia.Services.API.Services.Scheduler;

public partial class DeviceUpdatePlanJobFactory : IJobFactory
{
    private readonly INetworkCommandFactory _networkCommandFactory;
    private readonly ILoggerFactory _loggerFactory;

    public DeviceUpdatePlanJobFactory(INetworkCommandFactory networkCommandFactory, ILoggerFactory loggerFactory)
    {
        _networkCommandFactory = networkCommandFactory;
        _loggerFactory = loggerFactory;
    }

    public void ReturnJob(IJob job)
    {
    }
}
