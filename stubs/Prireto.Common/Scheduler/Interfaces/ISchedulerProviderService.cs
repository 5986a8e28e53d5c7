// Stand-in for the maker's library Prireto.Common.Scheduler (not served by any registry).
using Quartz;

namespace Prireto.Common.Scheduler.Interfaces;

public interface ISchedulerProviderService
{
    /// <summary>The Quartz scheduler named <paramref name="name"/>, started.</summary>
    IScheduler GetScheduler(string name);
}
