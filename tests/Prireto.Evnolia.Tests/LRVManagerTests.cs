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
        Assert.Equal(["4101", "4102", "4103"], vehicles.Value.Select(x => x.VehicleId));

        var trains = await lrvManager.GetLrvListMappedToTrainAsync();
        Assert.Equal(["LRV101", "LRV102"], trains.Value["7"]);
        Assert.Equal(2, trains.Value.Count);

        var lrvs = await lrvManager.GetTrainMappedToLrvAsync();
        Assert.Equal("12", lrvs.Value["lrv103"]);
    }

    [Fact]
    public async Task Background_worker_keeps_the_lrv_list_in_the_cache()
    {
        var cache = host.Get<ICacheService>();
        Response<Dictionary<string, string>>? cached = null;
        for (var i = 0; i < 50 && cached == null; i++)
        {
            cached = await cache.GetAsync<Response<Dictionary<string, string>>>("LRVList");
            await Task.Delay(100);
        }

        Assert.NotNull(cached);
        Assert.Equal("7", cached.Value["LRV102"]);
    }
}
