using Microsoft.Extensions.Hosting;
using Prireto.Common.Scheduler.Interfaces;
using Quartz;
using Prireto.Evnolia.Services.API.Services;

namespace Prireto.Evnolia.Tests;

[Collection(HostCollection.Name)]
public class HostTests(HostFixture host)
{
    [Fact]
    public void Host_starts_with_its_background_services()
    {
        var hostedServices = host.Get<IEnumerable<IHostedService>>().Select(x => x.GetType()).ToList();

        Assert.Contains(typeof(WatchdogBackgroundService), hostedServices);
        Assert.Contains(typeof(LRVManagerBackgroundWorkerService), hostedServices);
        Assert.Contains(hostedServices, x => x.Name == "QuartzHostedService");
    }

    [Fact]
    public async Task Scheduler_provider_hands_out_the_started_host_scheduler_that_runs_jobs()
    {
        var scheduler = host.Get<ISchedulerProviderService>().GetScheduler("test");
        Assert.True(scheduler.IsStarted);
        Assert.Same(scheduler, host.Get<ISchedulerProviderService>().GetScheduler("other"));

        var job = JobBuilder.Create<SignalJob>().WithIdentity("signal", "test").Build();
        await scheduler.ScheduleJob(job, TriggerBuilder.Create().StartNow().Build());
        Assert.True(await SignalJob.Ran.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    private class SignalJob : IJob
    {
        public static readonly TaskCompletionSource<bool> Ran = new();

        public Task Execute(IJobExecutionContext context)
        {
            Ran.TrySetResult(true);
            return Task.CompletedTask;
        }
    }
}
