using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>
/// The display configurations (asset.display_configurations): the displays of each vehicle. Each change notifies
/// display_configuration_change, on which the cached configurations are cleared.
/// </summary>
public class DisplayConfigurationDataServices : IDisplayConfigurationDataServices
{
    private readonly IEvnoliaAssetDataContextFactory _dataContextFactory;
    private readonly ILogger<DisplayConfigurationDataServices> _logger;

    public DisplayConfigurationDataServices(IEvnoliaAssetDataContextFactory dataContextFactory, ILoggerFactory loggerFactory)
    {
        _dataContextFactory = dataContextFactory;
        _logger = loggerFactory.CreateLogger<DisplayConfigurationDataServices>();
    }

    /// <summary>
    /// Saves the displays: one with an id changes that display; one without an id is added, unless the vehicle
    /// already has a display of that name, which is then kept and takes the source vehicle and online check given.
    /// Every display needs a vehicle id and a display name (Error, nothing saved).
    /// </summary>
    public Task<Response<List<DisplayConfigurationDto>>> SaveMultipleAsync(List<DisplayConfigurationDto> dtos)
    {
        return DataServiceCall.RunAsync(_logger, nameof(SaveMultipleAsync), async () =>
        {
            if (dtos.Any(x => string.IsNullOrWhiteSpace(x.VehicleId) || string.IsNullOrWhiteSpace(x.DisplayName)))
            {
                return Response<List<DisplayConfigurationDto>>.Error(
                    "A display configuration needs a vehicle id and a display name", nameof(SaveMultipleAsync));
            }

            await using var context = _dataContextFactory.Create(nameof(SaveMultipleAsync));
            var ids = dtos.Where(x => x.Id > 0).Select(x => x.Id).ToList();
            var vehicleIds = dtos.Select(x => x.VehicleId).Distinct().ToList();
            var existing = await context.DisplayConfigurations
                .Where(x => ids.Contains(x.Id) || vehicleIds.Contains(x.VehicleId))
                .ToListAsync();

            var result = new List<DisplayConfigurationDto>(dtos.Count);
            foreach (var dto in dtos)
            {
                var stored = dto.Id > 0
                    ? existing.FirstOrDefault(x => x.Id == dto.Id)
                    : existing.FirstOrDefault(x => x.VehicleId == dto.VehicleId && x.DisplayName == dto.DisplayName);
                if (stored is null && dto.Id > 0)
                {
                    return Response<List<DisplayConfigurationDto>>.Error(
                        $"Display configuration [{dto.Id}] not found", nameof(SaveMultipleAsync));
                }

                if (stored is null)
                {
                    stored = new DisplayConfigurationDto { VehicleId = dto.VehicleId, DisplayName = dto.DisplayName };
                    context.DisplayConfigurations.Add(stored);
                    existing.Add(stored);
                }
                else if (dto.Id > 0)
                {
                    stored.VehicleId = dto.VehicleId;
                    stored.DisplayName = dto.DisplayName;
                }

                stored.SourceVehicleId = dto.SourceVehicleId ?? stored.SourceVehicleId;
                stored.OnlineCheckMechanisms = dto.OnlineCheckMechanisms ?? stored.OnlineCheckMechanisms;
                stored.OnlineCheckMatch = dto.OnlineCheckMatch ?? stored.OnlineCheckMatch;
                result.Add(stored);
            }

            await context.SaveChangesAsync();
            return Response<List<DisplayConfigurationDto>>.Success(result, "", nameof(SaveMultipleAsync));
        });
    }

    /// <summary>Deletes the displays; gives the ids of those that were there.</summary>
    public Task<Response<List<int>>> DeleteMultipleAsync(List<int> ids)
    {
        return DataServiceCall.RunAsync(_logger, nameof(DeleteMultipleAsync), async () =>
        {
            await using var context = _dataContextFactory.Create(nameof(DeleteMultipleAsync));
            var deleted = await context.DisplayConfigurations
                .Where(x => ids.Contains(x.Id))
                .Select(x => x.Id)
                .ToListAsync();
            if (deleted.Count > 0)
            {
                await context.DisplayConfigurations.Where(x => deleted.Contains(x.Id)).ExecuteDeleteAsync();
            }

            return Response<List<int>>.Success(deleted, "", nameof(DeleteMultipleAsync));
        });
    }
}
