/*
 * Stores and reads UICC properties per vehicle. UpsertAsync flattens the incoming batches into one
 * row per property and keeps the last row for each vehicle, device type and name. It then loads
 * the stored rows of the vehicles involved in one query, updates matches in place, adds the rest
 * and saves once. GetByVehicleIdAsync returns one vehicle's rows, ordered by device type and then
 * id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Services.API.Domain.Dashboard.Vehicle;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>The UICC (SIM) properties collected from the R5 and R1 devices of the vehicles (asset.uicc_properties).</summary>
public class UiccPropertyDataServices : IUiccPropertyDataServices
{
    private readonly IEvnoliaAssetDataContextFactory _dataContextFactory;
    private readonly ILogger<UiccPropertyDataServices> _logger;

    public UiccPropertyDataServices(IEvnoliaAssetDataContextFactory dataContextFactory, ILoggerFactory loggerFactory)
    {
        _dataContextFactory = dataContextFactory;
        _logger = loggerFactory.CreateLogger<UiccPropertyDataServices>();
    }

    /// <summary>Stores the collected properties: one per vehicle, device type and name, the last collected wins.</summary>
    public Task<Response<bool>> UpsertAsync(IList<VehicleUiccUpsert> upserts)
    {
        return DataServiceCall.RunAsync(_logger, nameof(UpsertAsync), async () =>
        {
            // Each upsert's vehicle number and device type go onto every one of its properties.
            // Two rows for the same vehicle, device type and name, such as two upserts for vehicle
            // V on device R5 with name N, collapse to the later one.
            var collected = upserts
                .SelectMany(upsert => upsert.Properties.Select(property => new UiccPropertyDto
                {
                    VehicleId = upsert.VehicleNo,
                    DeviceType = upsert.DeviceType,
                    Name = property.Name,
                    Label = property.Label,
                    Value = property.Value
                }))
                .GroupBy(x => (x.VehicleId, x.DeviceType, x.Name))
                .Select(x => x.Last())
                .ToList();
            // With no properties at all, success comes back without opening a context.
            if (collected.Count == 0)
            {
                return Response<bool>.Success(true, "", nameof(UpsertAsync));
            }

            await using var context = _dataContextFactory.Create(nameof(UpsertAsync));
            var vehicleIds = collected.Select(x => x.VehicleId).Distinct().ToList();
            // Loaded with tracking so changes to existing rows are saved. The dictionary uses the
            // same key triple as the grouping above, and ToDictionary throws if stored rows repeat
            // a triple.
            var stored = (await context.UiccProperties.Where(x => vehicleIds.Contains(x.VehicleId)).ToListAsync())
                .ToDictionary(x => (x.VehicleId, x.DeviceType, x.Name));

            foreach (var property in collected)
            {
                if (stored.TryGetValue((property.VehicleId, property.DeviceType, property.Name), out var existing))
                {
                    // Only label and value change; vehicle, device type and name identify the row.
                    existing.Label = property.Label;
                    existing.Value = property.Value;
                }
                else
                {
                    // New rows are staged here and written by the single SaveChanges below,
                    // together with the updates.
                    context.UiccProperties.Add(property);
                }
            }

            await context.SaveChangesAsync();
            return Response<bool>.Success(true, "", nameof(UpsertAsync));
        });
    }

    public Task<Response<IList<UiccPropertyDto>>> GetByVehicleIdAsync(string vehicleId)
    {
        return DataServiceCall.RunAsync(_logger, nameof(GetByVehicleIdAsync), async () =>
        {
            await using var context = _dataContextFactory.Create(nameof(GetByVehicleIdAsync));
            // Read without tracking, ordered by device type and then id.
            IList<UiccPropertyDto> result = await context.UiccProperties.AsNoTracking()
                .Where(x => x.VehicleId == vehicleId)
                .OrderBy(x => x.DeviceType)
                .ThenBy(x => x.Id)
                .ToListAsync();
            return Response<IList<UiccPropertyDto>>.Success(result, "", nameof(GetByVehicleIdAsync));
        });
    }
}
