// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): removes old NDOV data.
using Prireto.Integration.NDOV.DataAccess.Interfaces;
using Prireto.Integration.NDOV.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Integration.NDOV.DataAccess.PostgreSQL.Services;

public class NdovDataManagementServices : INdovDataManagementServices
{
    private readonly INdovDataContextFactory _contextFactory;

    public NdovDataManagementServices(INdovDataContextFactory contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<int> DeleteVehicleMessagesOlderThanAsync(DateTime cutoff)
    {
        await using var context = await _contextFactory.CreateAsync();
        return await context.ExecuteAsync("DELETE FROM ndov.vehicle_messages WHERE recorded_at < $1", cutoff.ToUniversalTime());
    }
}
