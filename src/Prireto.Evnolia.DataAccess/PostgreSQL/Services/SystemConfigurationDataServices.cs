/*
 * Reads system configuration entries, each with its product type, in three shapes: a plain list, a
 * pivot table, or the entries for one vehicle. All three go through WithProductType, which reads
 * without tracking and sorts by config id, then entry id. The table is built in memory from one
 * loaded list: product types become sub columns grouped by category, and config ids become rows of
 * summed quantities. The vehicle lookup first resolves the config id of the vehicle's asset type,
 * then runs the same query filtered to it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Domain.Asset;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>
/// The system configurations (asset.system_configurations): the quantity of each product type in a configuration;
/// an asset type points at its configuration by config id.
/// </summary>
public class SystemConfigurationDataServices : ISystemConfigurationDataServices
{
    private readonly IEvnoliaAssetDataContextFactory _dataContextFactory;
    private readonly ILogger<SystemConfigurationDataServices> _logger;

    public SystemConfigurationDataServices(IEvnoliaAssetDataContextFactory dataContextFactory, ILoggerFactory loggerFactory)
    {
        _dataContextFactory = dataContextFactory;
        _logger = loggerFactory.CreateLogger<SystemConfigurationDataServices>();
    }

    public Task<Response<IList<SystemConfigurationDto>>> LoadSystemConfigurationsAsync()
    {
        return DataServiceCall.RunAsync(_logger, nameof(LoadSystemConfigurationsAsync), async () =>
        {
            await using var context = _dataContextFactory.Create(nameof(LoadSystemConfigurationsAsync));
            // The list keeps the config id, then id order set by WithProductType.
            IList<SystemConfigurationDto> result = await WithProductType(context).ToListAsync();
            return Response<IList<SystemConfigurationDto>>.Success(result, "", nameof(LoadSystemConfigurationsAsync));
        });
    }

    /// <summary>
    /// The configurations as a table: a column per product category with the product types of the configurations
    /// as its sub columns, and a row per configuration with the quantity of each product type (by its id).
    /// </summary>
    public Task<Response<SystemConfigurationTable>> LoadSystemConfigurationsTableAsync()
    {
        return DataServiceCall.RunAsync(_logger, nameof(LoadSystemConfigurationsTableAsync), async () =>
        {
            await using var context = _dataContextFactory.Create(nameof(LoadSystemConfigurationsTableAsync));
            var configurations = await WithProductType(context).ToListAsync();

            // Only product types used by some configuration become columns; DistinctBy keeps one
            // per id, so a type in many configurations gives one sub column. Categories are
            // ordered by id and sub columns by type id.
            var columns = configurations
                .Select(x => x.ProductType)
                .DistinctBy(x => x.Id)
                .GroupBy(x => x.CategoryId)
                .OrderBy(x => x.Key)
                .Select(category => new SystemConfigurationColumn
                {
                    SubColumns = category
                        .OrderBy(x => x.Id)
                        .Select(x => new SystemConfigurationSubColumn { Id = x.Id, Alias = x.Alias, Code = x.Code })
                        .ToList()
                })
                .ToList();

            // For example, config 3 with two entries of type 5, quantities 2 and 1, gives a row
            // with Id 3 and Products {5: 3}; the keys match the sub column ids.
            var rows = configurations
                .GroupBy(x => x.ConfigId)
                .OrderBy(x => x.Key)
                .Select(configuration => new SystemConfigurationRow
                {
                    Id = configuration.Key,
                    Products = configuration
                        .GroupBy(x => x.ProductType.Id)
                        .ToDictionary(x => x.Key, x => x.Sum(item => item.Quantity))
                })
                .ToList();

            var table = new SystemConfigurationTable { Columns = columns, Data = rows };
            return Response<SystemConfigurationTable>.Success(table, "", nameof(LoadSystemConfigurationsTableAsync));
        });
    }

    /// <summary>The entries of the configuration of the vehicle's asset type; Error when there is no such vehicle.</summary>
    public Task<Response<IList<SystemConfigurationDto>>> FilterSystemConfigurationsByVehicleIdAsync(string vehicleId)
    {
        return DataServiceCall.RunAsync(_logger, nameof(FilterSystemConfigurationsByVehicleIdAsync), async () =>
        {
            await using var context = _dataContextFactory.Create(nameof(FilterSystemConfigurationsByVehicleIdAsync));
            // Projecting to int? makes a missing vehicle come back as null rather than 0, which is
            // how it is told apart from an existing one.
            var configId = await context.Vehicles.AsNoTracking()
                .Where(x => x.Id == vehicleId)
                .Select(x => (int?)x.AssetType!.ConfigId)
                .FirstOrDefaultAsync();
            if (configId is null)
            {
                return Response<IList<SystemConfigurationDto>>.Error($"Vehicle [{vehicleId}] not found",
                    nameof(FilterSystemConfigurationsByVehicleIdAsync));
            }

            // configId is known to have a value here, and the same ordering as the other reads
            // applies.
            IList<SystemConfigurationDto> result = await WithProductType(context)
                .Where(x => x.ConfigId == configId.Value)
                .ToListAsync();
            return Response<IList<SystemConfigurationDto>>.Success(result, "",
                nameof(FilterSystemConfigurationsByVehicleIdAsync));
        });
    }

    private static IQueryable<SystemConfigurationDto> WithProductType(IEvnoliaAssetDataContext context)
    {
        // AsNoTracking because all callers only read; the fixed order gives list callers their
        // entries grouped by config id.
        return context.SystemConfigurations.AsNoTracking()
            .Include(x => x.ProductType)
            .OrderBy(x => x.ConfigId)
            .ThenBy(x => x.Id);
    }
}
