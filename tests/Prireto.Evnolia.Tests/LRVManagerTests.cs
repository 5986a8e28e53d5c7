/*
 * Tests ILRVManagerServices and its background worker through the shared host. They cover the
 * vehicle list, the train-to-LRV and LRV-to-train maps, and the "LRVList" cache entry. One test
 * rewrites the consists file under the stub web root and restores it afterwards.
 */
using Prireto.Common.Abstractions.Caching;
using Prireto.Common.Core;
using Prireto.Evnolia.Services.API.Interfaces;

namespace Prireto.Evnolia.Tests;

[Collection(HostCollection.Name)]
public class LRVManagerTests(HostFixture host)
{
    [Fact]
    public async Task Consists_from_the_lrv_manager_map_trains_to_their_vehicles()
    {
        var lrvManager = host.Get<ILRVManagerServices>();

        var vehicles = await lrvManager.GetVehiclesAsync();
        Assert.True(vehicles.IsSuccess, vehicles.Message);
        // Assert.Equal on sequences also checks the order of the vehicles.
        Assert.Equal(["4101", "4102", "4103"], vehicles.Value.Select(x => x.VehicleId));

        var trains = await lrvManager.GetLrvListMappedToTrainAsync();
        Assert.Equal(["LRV101", "LRV102"], trains.Value["7"]);
        Assert.Equal(2, trains.Value.Count);

        var lrvs = await lrvManager.GetTrainMappedToLrvAsync();
        Assert.Equal("12", lrvs.Value["lrv103"]);
    }

    [Fact]
    public async Task Vehicle_still_listed_in_the_consist_it_left_maps_to_the_train_it_leads()
    {
        var file = Path.Combine(OnboardingSyncTests.Www, "microservices", "lrv-manager", "consists-prireto");
        var consists = await File.ReadAllTextAsync(file);
        // Tests in one xUnit collection run one at a time, so no other test in the collection
        // reads the rewritten file meanwhile. lrv103 is still listed in 4101's consist, but it
        // leads 4102's train.
        await File.WriteAllTextAsync(file, """
            {
              "4101": { "TripId": "81001", "Category": "LRV", "MasterLRV": "LRV101", "TrainNumber": "007", "OrderedConsist": ["LRV101", "LRV102", "lrv103"] },
              "4102": { "TripId": "81002", "Category": "LRV", "MasterLRV": "LRV103", "TrainNumber": "012", "OrderedConsist": ["LRV103"] }
            }
            """);
        try
        {
            var lrvs = await host.Get<ILRVManagerServices>().GetTrainMappedToLrvAsync();

            Assert.True(lrvs.IsSuccess, lrvs.Message);
            // The train numbers "007" and "012" come back as "7" and "12". LRV103 maps to the
            // train it leads, not to the consist of 4101 that still lists it.
            Assert.Equal(("7", "12"), (lrvs.Value["LRV102"], lrvs.Value["LRV103"]));
        }
        finally
        {
            // Puts the original contents back even on failure, so the other tests see the usual
            // consists.
            await File.WriteAllTextAsync(file, consists);
        }
    }

    [Fact]
    public async Task Background_worker_keeps_the_lrv_list_in_the_cache()
    {
        var cache = host.Get<ICacheService>();
        Response<Dictionary<string, string>>? cached = null;
        // Polls up to 50 times, 100 ms apart (about 5 s), for the worker to fill the entry.
        for (var i = 0; i < 50 && cached == null; i++)
        {
            cached = await cache.GetAsync<Response<Dictionary<string, string>>>("LRVList");
            await Task.Delay(100);
        }

        Assert.NotNull(cached);
        // Gives the same train for LRV102 as GetTrainMappedToLrvAsync does.
        Assert.Equal("7", cached.Value["LRV102"]);
    }
}
