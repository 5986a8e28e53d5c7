/*
 * Checks on the shared host that its hosted services are registered and that startup applied the
 * asset schema with its change triggers.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.EntityFrameworkCore;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Services.API.Services;

namespace Prireto.Evnolia.Tests;

[Collection(HostCollection.Name)]
public class HostTests(HostFixture host)
{
    [Fact]
    public void Host_starts_with_its_background_services()
    {
        // Resolving IEnumerable<IHostedService> yields every registered hosted service; only their
        // types are compared.
        var hostedServices = host.Get<IEnumerable<IHostedService>>().Select(x => x.GetType()).ToList();

        Assert.Contains(typeof(WatchdogBackgroundService), hostedServices);
        Assert.Contains(typeof(LRVManagerBackgroundWorkerService), hostedServices);
        // The Quartz service is matched by type name, since its type is not referenced here.
        Assert.Contains(hostedServices, x => x.Name == "QuartzHostedService");
    }

    [Fact]
    public async Task Host_applies_the_schema_with_its_change_triggers()
    {
        await using var context = host.Get<IEvnoliaAssetDataContextFactory>().Create();
        // SqlQueryRaw<string> needs the result column to be named "Value", hence the quoted alias.
        var triggers = await context.Database
            .SqlQueryRaw<string>("SELECT DISTINCT event_object_schema || '.' || event_object_table AS \"Value\" FROM information_schema.triggers")
            .ToListAsync();

        Assert.Contains("asset.asset_types", triggers);
        Assert.Contains("asset.display_configurations", triggers);
        Assert.Contains("public.media_object_mappings", triggers);
        // A query on Vehicles that finds nothing still shows that the mapping fits the schema.
        Assert.Empty(await context.Vehicles.Where(x => x.Id == "no-such-vehicle").ToListAsync());
    }
}
