// Stand-in for the maker's library Prireto.Common.Scheduler (not served by any registry):
// hands out the host's Quartz scheduler, whose jobs get their dependencies from DI; the name is for the log.
using Microsoft.Extensions.Logging;
using Prireto.Common.Scheduler.Interfaces;
using Quartz;

namespace Prireto.Common.Scheduler;

public class SchedulerProviderService : ISchedulerProviderService
{
    private readonly ISchedulerFactory _schedulerFactory;
    private readonly ILogger<SchedulerProviderService> _logger;

    public SchedulerProviderService(ISchedulerFactory schedulerFactory, ILoggerFactory loggerFactory)
    {
        _schedulerFactory = schedulerFactory;
        _logger = loggerFactory.CreateLogger<SchedulerProviderService>();
    }

    public IScheduler GetScheduler(string name)
    {
        var scheduler = _schedulerFactory.GetScheduler().GetAwaiter().GetResult();
        if (!scheduler.IsStarted)
        {
            scheduler.Start().GetAwaiter().GetResult();
        }

        _logger.LogDebug("Scheduler [{schedulerName}] handed to [{name}]", scheduler.SchedulerName, name);
        return scheduler;
    }
}
