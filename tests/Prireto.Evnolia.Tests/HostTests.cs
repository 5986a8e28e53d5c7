using Microsoft.Extensions.Hosting;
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
}
