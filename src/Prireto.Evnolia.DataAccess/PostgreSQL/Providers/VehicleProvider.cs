using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Providers;

/// <summary>
/// The vehicles with their asset types in memory, loaded again when a minute old. The vehicles are shared: a
/// caller that changes one works on a <see cref="VehicleDto.Clone"/>.
/// </summary>
public class VehicleProvider : IVehicleProvider
{
    private static readonly TimeSpan TimeToLive = TimeSpan.FromMinutes(1);

    private readonly IEvnoliaAssetDataContextFactory _dataContextFactory;
    private readonly ILogger<VehicleProvider> _logger;
    private readonly CachedSnapshot<IReadOnlyList<VehicleDto>> _vehicles = new(TimeToLive);

    public VehicleProvider(IEvnoliaAssetDataContextFactory dataContextFactory, ILoggerFactory loggerFactory)
    {
        _dataContextFactory = dataContextFactory;
        _logger = loggerFactory.CreateLogger<VehicleProvider>();
    }

    /// <summary>The vehicles; when loading fails (logged), the last ones loaded, or none.</summary>
    public async Task<IReadOnlyList<VehicleDto>> GetVehiclesAsync()
    {
        try
        {
            return await _vehicles.GetAsync(LoadAsync);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "VehicleProvider: loading the vehicles failed: [{exceptionMessage}]",
                exception.Message);
            return _vehicles.Current ?? [];
        }
    }

    /// <summary>
    /// The vehicle, from memory, or from the database when it came after the last load; Error when there is no
    /// such vehicle.
    /// </summary>
    public async Task<Response<VehicleDto>> GetVehicleByIdAsync(string vehicleId)
    {
        var vehicle = (await GetVehiclesAsync()).FirstOrDefault(x => x.Id == vehicleId);
        if (vehicle is not null)
        {
            return Response<VehicleDto>.Success(vehicle, "", nameof(GetVehicleByIdAsync));
        }

        return await DataServiceCall.RunAsync(_logger, nameof(GetVehicleByIdAsync), async () =>
        {
            await using var context = _dataContextFactory.Create(nameof(VehicleProvider));
            var stored = await context.Vehicles.AsNoTracking()
                .Include(x => x.AssetType)
                .FirstOrDefaultAsync(x => x.Id == vehicleId);
            return stored is null
                ? Response<VehicleDto>.Error($"Vehicle [{vehicleId}] not found", nameof(GetVehicleByIdAsync))
                : Response<VehicleDto>.Success(stored, "", nameof(GetVehicleByIdAsync));
        });
    }

    private async Task<IReadOnlyList<VehicleDto>> LoadAsync()
    {
        await using var context = _dataContextFactory.Create(nameof(VehicleProvider));
        return await context.Vehicles.AsNoTracking()
            .Include(x => x.AssetType)
            .OrderBy(x => x.Id)
            .ToListAsync();
    }
}
