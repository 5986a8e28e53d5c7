// Stand-in for the maker's library Prireto.Common.Scheduler (not served by any registry).
using Quartz;

namespace Prireto.Common.Scheduler.Interfaces;

public interface ISchedulerProviderService
{
    /// <summary>The host's Quartz scheduler, started; <paramref name="name"/> names the caller for the log.</summary>
    IScheduler GetScheduler(string name);
}
