/*
 * Reads and writes vehicles, their asset types and their products with property values. Reads go
 * through Vehicles, which reads without tracking and can include the asset type; the paged read
 * applies field filters in the database and returns an empty page on failure, while the other
 * methods return Response values. Writes share Apply, which copies name and asset type only when
 * given and copies optional groups of onboarding and VCG online fields. UpsertAsync stages inserts
 * and updates for several vehicles; SaveVehicleWithDetailsAsync runs that and the product
 * replacement in one transaction. UpdateVehicleAssetType only changes the passed dto, choosing an
 * asset type by vehicle number or the configured default.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>
/// The vehicles (asset.vehicles) with their asset type, and their products with the products' property values.
/// A vehicle that is not there is an Info with an empty vehicle (no id) for the lookups, an Error for the changes.
/// </summary>
public class VehicleDataServices : IVehicleDataServices
{
    /// <summary>The module prefix of the products read from the IP camera configuration.</summary>
    private const string IpCameraModulePrefix = "cam-";

    private readonly IEvnoliaAssetDataContextFactory _dataContextFactory;
    /// <summary>
    /// Read once at construction; GetValue&lt;int&gt; gives 0 when the key is missing, and any
    /// value of 0 or less means there is no default.
    /// </summary>
    private readonly int _defaultAssetTypeId;
    private readonly ILogger<VehicleDataServices> _logger;

    public VehicleDataServices(IEvnoliaAssetDataContextFactory dataContextFactory, IConfiguration configuration,
        ILoggerFactory loggerFactory)
    {
        _dataContextFactory = dataContextFactory;
        _defaultAssetTypeId = configuration.GetValue<int>(AssetTypeMatcher.DefaultAssetTypeIdKey);
        _logger = loggerFactory.CreateLogger<VehicleDataServices>();
    }

    public Task<Response<IList<VehicleDto>>> LoadVehiclesAsync(bool includeAssetType)
    {
        return DataServiceCall.RunAsync(_logger, nameof(LoadVehiclesAsync), async () =>
        {
            await using var context = _dataContextFactory.Create(nameof(LoadVehiclesAsync));
            // includeAssetType decides whether the AssetType navigation is loaded.
            IList<VehicleDto> result = await Vehicles(context, includeAssetType).OrderBy(x => x.Id).ToListAsync();
            return Response<IList<VehicleDto>>.Success(result, "", nameof(LoadVehiclesAsync));
        });
    }

    /// <summary>
    /// One page of the vehicles (with their asset type), ordered by id. The filters take a part of the value
    /// (without case) by field: id (or vehicleNo), name (or fleetId), licensePlate, depo, status, type (or
    /// assetType) and assetTypeId (exact); other fields are ignored. A failed read gives an empty page (logged).
    /// </summary>
    public async Task<PagedResult<VehicleDto>> LoadVehiclesAsync(DynamicFilterParams filterParams)
    {
        // These values go into the result before the try block, so a failed read still returns the
        // page number and size it was asked for.
        var pageNumber = Math.Max(1, filterParams.PageNumber);
        var pageSize = filterParams.PageSize > 0 ? filterParams.PageSize : new PaginationParams().PageSize;
        var result = new PagedResult<VehicleDto> { PageNumber = pageNumber, PageSize = pageSize };
        try
        {
            await using var context = _dataContextFactory.Create(nameof(LoadVehiclesAsync));
            var query = Vehicles(context, true);
            // Each non-blank filter adds its own Where, so all given filters must match.
            foreach (var (field, value) in filterParams.Filters)
            {
                query = ApplyFilter(query, field, value);
            }

            // The count runs on the filtered query before ordering and paging, so TotalCount
            // covers every match.
            result.TotalCount = await query.CountAsync();
            result.Items = await query
                .OrderBy(x => x.Id)
                .Skip((pageNumber - 1) * pageSize)
                .Take(pageSize)
                .ToListAsync();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error on LoadVehiclesAsync (paged): [{exceptionMessage}]", exception.Message);
        }

        return result;
    }

    /// <summary>
    /// The vehicles (with their asset type) of an asset type (by type, without case; all types when empty) whose
    /// id or name holds one of the keywords (all when there are none).
    /// </summary>
    public Task<Response<IList<VehicleDto>>> FilterVehiclesAsync(string vehicleType, IList<string>? keywords = null)
    {
        return DataServiceCall.RunAsync(_logger, nameof(FilterVehiclesAsync), async () =>
        {
            await using var context = _dataContextFactory.Create(nameof(FilterVehiclesAsync));
            var query = Vehicles(context, true);
            if (!string.IsNullOrWhiteSpace(vehicleType))
            {
                // Both sides are lowercased, so the type must match exactly apart from case and
                // surrounding spaces.
                var type = vehicleType.Trim().ToLower();
                query = query.Where(x => x.AssetType != null && x.AssetType.Type.ToLower() == type);
            }

            var words = (keywords ?? [])
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim().ToLower())
                .ToList();
            // The keyword test runs in memory on all vehicles of the type. A vehicle stays when
            // any keyword is part of its id or name; for example, keyword "12" keeps id "A120".
            var vehicles = await query.OrderBy(x => x.Id).ToListAsync();
            IList<VehicleDto> result = words.Count == 0
                ? vehicles
                : vehicles.Where(x => words.Any(word =>
                        x.Id.Contains(word, StringComparison.InvariantCultureIgnoreCase) ||
                        x.Name.Contains(word, StringComparison.InvariantCultureIgnoreCase)))
                    .ToList();
            return Response<IList<VehicleDto>>.Success(result, "", nameof(FilterVehiclesAsync));
        });
    }

    public Task<Response<VehicleDto>> GetVehicleByIdAsync(string id, bool includeAssetType)
    {
        return DataServiceCall.RunAsync(_logger, nameof(GetVehicleByIdAsync), async () =>
        {
            await using var context = _dataContextFactory.Create(nameof(GetVehicleByIdAsync));
            // A missing id goes through NotThere, which gives a Success with an empty vehicle.
            var vehicle = await Vehicles(context, includeAssetType).FirstOrDefaultAsync(x => x.Id == id);
            return vehicle is null
                ? NotThere(id, nameof(GetVehicleByIdAsync))
                : Response<VehicleDto>.Success(vehicle, "", nameof(GetVehicleByIdAsync));
        });
    }

    /// <summary>The vehicle with its asset type and its products, each with its product type and property values.</summary>
    public Task<Response<VehicleDto>> GetVehicleWithDetailsByIdAsync(string id)
    {
        return DataServiceCall.RunAsync(_logger, nameof(GetVehicleWithDetailsByIdAsync), async () =>
        {
            await using var context = _dataContextFactory.Create(nameof(GetVehicleWithDetailsByIdAsync));
            // AsSplitQuery loads the product and property collections with separate queries
            // instead of one join that would multiply rows across the seven property lists.
            var vehicle = await context.Vehicles.AsNoTracking()
                .Include(x => x.AssetType)
                .Include(x => x.Products.OrderBy(p => p.Module)).ThenInclude(x => x.ProductType).ThenInclude(x => x.Properties)
                .Include(x => x.Products).ThenInclude(x => x.CpuProperties).ThenInclude(x => x.ProductTypeProperty)
                .Include(x => x.Products).ThenInclude(x => x.PoeProperties).ThenInclude(x => x.ProductTypeProperty)
                .Include(x => x.Products).ThenInclude(x => x.SysProperties).ThenInclude(x => x.ProductTypeProperty)
                .Include(x => x.Products).ThenInclude(x => x.VcgProperties).ThenInclude(x => x.ProductTypeProperty)
                .Include(x => x.Products).ThenInclude(x => x.CamProperties).ThenInclude(x => x.ProductTypeProperty)
                .Include(x => x.Products).ThenInclude(x => x.DemProperties).ThenInclude(x => x.ProductTypeProperty)
                .Include(x => x.Products).ThenInclude(x => x.DpmProperties).ThenInclude(x => x.ProductTypeProperty)
                .AsSplitQuery()
                .FirstOrDefaultAsync(x => x.Id == id);
            return vehicle is null
                ? NotThere(id, nameof(GetVehicleWithDetailsByIdAsync))
                : Response<VehicleDto>.Success(vehicle, "", nameof(GetVehicleWithDetailsByIdAsync));
        });
    }

    /// <summary>Adds the vehicle; Error when it has no id or is there already.</summary>
    public Task<Response<VehicleDto>> CreateVehicleAsync(VehicleDto dto)
    {
        return DataServiceCall.RunAsync(_logger, nameof(CreateVehicleAsync), async () =>
        {
            // A blank id is rejected before a context is opened.
            if (string.IsNullOrWhiteSpace(dto.Id))
            {
                return Response<VehicleDto>.Error("A vehicle needs an id", nameof(CreateVehicleAsync));
            }

            await using var context = _dataContextFactory.Create(nameof(CreateVehicleAsync));
            // An existing id is an Error here, whereas SaveVehiclesAsync would update it.
            if (await context.Vehicles.AnyAsync(x => x.Id == dto.Id))
            {
                return Response<VehicleDto>.Error($"Vehicle [{dto.Id}] already exists", nameof(CreateVehicleAsync));
            }

            var vehicle = new VehicleDto { Id = dto.Id };
            // Both flags are true, so the onboarding and VCG online values of the dto are taken as
            // well; licence plate and commission date are then set as given.
            Apply(vehicle, dto, true, true);
            vehicle.LicensePlate = dto.LicensePlate;
            vehicle.CommissionDate = dto.CommissionDate;
            context.Vehicles.Add(vehicle);
            await context.SaveChangesAsync();

            // Read back with its asset type so the response carries the navigation; the row was
            // just saved, so FirstAsync finds it.
            return await ReloadAsync(context, dto.Id, nameof(CreateVehicleAsync));
        });
    }

    /// <summary>Changes the vehicle's name and asset type (and licence plate and commission date when given).</summary>
    public Task<Response<VehicleDto>> UpdateVehicleAsync(VehicleDto dto)
    {
        return DataServiceCall.RunAsync(_logger, nameof(UpdateVehicleAsync), async () =>
        {
            await using var context = _dataContextFactory.Create(nameof(UpdateVehicleAsync));
            // Loaded with tracking so SaveChanges writes what Apply changes.
            var vehicle = await context.Vehicles.FirstOrDefaultAsync(x => x.Id == dto.Id);
            if (vehicle is null)
            {
                return Response<VehicleDto>.Error($"Vehicle [{dto.Id}] not found", nameof(UpdateVehicleAsync));
            }

            // With both flags false, only name, asset type id, licence plate and commission date
            // can change, each only when the dto gives a value.
            Apply(vehicle, dto, false, false);
            await context.SaveChangesAsync();

            return await ReloadAsync(context, dto.Id, nameof(UpdateVehicleAsync));
        });
    }

    /// <summary>Deletes the vehicle with its products; Error when it is not there.</summary>
    public Task<Response<bool>> DeleteVehicleAsync(string id)
    {
        return DataServiceCall.RunAsync(_logger, nameof(DeleteVehicleAsync), async () =>
        {
            await using var context = _dataContextFactory.Create(nameof(DeleteVehicleAsync));
            // A single DELETE statement runs in the database; an affected row count of 0 means the
            // id was not there.
            var deleted = await context.Vehicles.Where(x => x.Id == id).ExecuteDeleteAsync();
            return deleted == 0
                ? Response<bool>.Error($"Vehicle [{id}] not found", nameof(DeleteVehicleAsync))
                : Response<bool>.Success(true, "", nameof(DeleteVehicleAsync));
        });
    }

    /// <summary>
    /// Gives the vehicle the asset type that takes its number (fleet ids or number range). When none does, the
    /// vehicle keeps its asset type, or gets the operator's default one (OperatorInfoSettings:DefaultAssetId); the
    /// value is false then. Error when there is neither.
    /// </summary>
    public Response<bool> UpdateVehicleAssetType(VehicleDto dto)
    {
        return DataServiceCall.Run(_logger, nameof(UpdateVehicleAssetType), () =>
        {
            using var context = _dataContextFactory.Create(nameof(UpdateVehicleAssetType));
            // All asset types are loaded, ordered by id, and matched in memory against the vehicle
            // number.
            var assetTypes = context.AssetTypes.AsNoTracking().OrderBy(x => x.Id).ToList();
            var assetType = AssetTypeMatcher.FindByVehicleNo(assetTypes, dto.Id);
            if (assetType is not null)
            {
                // Only the dto is changed; nothing is saved here, so the caller has to store the
                // vehicle afterwards.
                dto.AssetTypeId = assetType.Id;
                dto.AssetType = assetType;
                return Response<bool>.Success(true, "", nameof(UpdateVehicleAssetType));
            }

            // With no match, a positive AssetTypeId already on the dto is kept. Otherwise the
            // default is used; for example, AssetTypeId 0 with default 4 becomes 4 and the value
            // is false.
            if (dto.AssetTypeId <= 0)
            {
                if (_defaultAssetTypeId <= 0)
                {
                    return Response<bool>.Error($"No asset type takes vehicle [{dto.Id}] and no default asset type is set",
                        nameof(UpdateVehicleAssetType));
                }

                dto.AssetTypeId = _defaultAssetTypeId;
            }

            // The navigation is null if the chosen id is not among the loaded asset types.
            dto.AssetType = assetTypes.FirstOrDefault(x => x.Id == dto.AssetTypeId);
            return Response<bool>.Success(false, $"No asset type takes vehicle [{dto.Id}]", nameof(UpdateVehicleAssetType));
        });
    }

    /// <summary>
    /// Adds the vehicle or changes it: its name and asset type always; with <paramref name="includePropsFromOnboardingFile"/>
    /// also the onboarding values (depot, status, validators, R5/R1 addresses and package versions).
    /// </summary>
    public Task<Response<bool>> SaveVehicleAsync(VehicleDto dto, bool includePropsFromOnboardingFile)
    {
        // The single vehicle becomes a one-item batch; VCG online times are not copied on this
        // path.
        return SaveVehiclesAsync([dto], includePropsFromOnboardingFile);
    }

    /// <summary>
    /// Saves the vehicles as <see cref="SaveVehicleAsync"/> does, all or none; with
    /// <paramref name="includeDeviceLatestOnline"/> also the last online and offline times of their VCGs.
    /// </summary>
    public Task<Response<bool>> SaveVehiclesAsync(IList<VehicleDto> dtos, bool includePropsFromOnboardingFile,
        bool includeDeviceLatestOnline = false)
    {
        return DataServiceCall.RunAsync(_logger, nameof(SaveVehiclesAsync), async () =>
        {
            // One blank id rejects the whole batch before any context is opened.
            if (dtos.Any(x => string.IsNullOrWhiteSpace(x.Id)))
            {
                return Response<bool>.Error("A vehicle needs an id", nameof(SaveVehiclesAsync));
            }

            await using var context = _dataContextFactory.Create(nameof(SaveVehiclesAsync));
            // UpsertAsync only stages the changes, so this one SaveChanges writes the whole batch.
            await UpsertAsync(context, dtos, includePropsFromOnboardingFile, includeDeviceLatestOnline);
            await context.SaveChangesAsync();
            return Response<bool>.Success(true, "", nameof(SaveVehiclesAsync));
        });
    }

    /// <summary>
    /// Saves the vehicle as <see cref="SaveVehicleAsync"/> does and, unless <paramref name="skipProducts"/>, puts
    /// its products in place of the stored ones: all of them with <paramref name="isAllProducts"/>, otherwise the
    /// products read from the IP camera configuration (modules cam-N) and those of the same modules. Products of an
    /// unknown product type (id 0) are left out.
    /// </summary>
    public Task<Response<bool>> SaveVehicleWithDetailsAsync(VehicleDto dto, bool includePropsFromOnboardingFile,
        bool skipProducts, bool isAllProducts)
    {
        return DataServiceCall.RunAsync(_logger, nameof(SaveVehicleWithDetailsAsync), async () =>
        {
            if (string.IsNullOrWhiteSpace(dto.Id))
            {
                return Response<bool>.Error("A vehicle needs an id", nameof(SaveVehicleWithDetailsAsync));
            }

            await using var context = _dataContextFactory.Create(nameof(SaveVehicleWithDetailsAsync));
            // The transaction spans the vehicle save and the product replacement, which saves and
            // deletes on its own. Disposing it without reaching CommitAsync rolls back, so a
            // failed product step leaves the vehicle unchanged.
            await using var transaction = await context.Database.BeginTransactionAsync();

            await UpsertAsync(context, [dto], includePropsFromOnboardingFile, false);
            // Saved first so a newly added vehicle exists before its products are inserted.
            await context.SaveChangesAsync();

            if (!skipProducts)
            {
                await ReplaceProductsAsync(context, dto, isAllProducts);
            }

            await transaction.CommitAsync();
            return Response<bool>.Success(true, "", nameof(SaveVehicleWithDetailsAsync));
        });
    }

    private static IQueryable<VehicleDto> Vehicles(IEvnoliaAssetDataContext context, bool includeAssetType)
    {
        // Read without tracking; only the read methods and ReloadAsync use this query.
        var query = context.Vehicles.AsNoTracking();
        return includeAssetType ? query.Include(x => x.AssetType) : query;
    }

    /// <summary>
    /// Not static because the default case logs through the instance logger.
    /// </summary>
    private IQueryable<VehicleDto> ApplyFilter(IQueryable<VehicleDto> query, string field, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return query;
        }

        // The value is trimmed and lowercased, and the chosen column is lowercased in the query;
        // for example, field "id" with "ab" keeps "XAB1". Field names match without case.
        var part = value.Trim().ToLower();
        switch (field.Trim().ToLowerInvariant())
        {
            case "id":
            case "vehicleno":
                return query.Where(x => x.Id.ToLower().Contains(part));
            case "name":
            case "fleetid":
                return query.Where(x => x.Name.ToLower().Contains(part));
            case "licenseplate":
                return query.Where(x => x.LicensePlate != null && x.LicensePlate.ToLower().Contains(part));
            case "depo":
                return query.Where(x => x.Depo != null && x.Depo.ToLower().Contains(part));
            case "status":
                return query.Where(x => x.Status != null && x.Status.ToLower().Contains(part));
            case "type":
            case "assettype":
                return query.Where(x => x.AssetType != null && x.AssetType.Type.ToLower().Contains(part));
            case "assettypeid":
                // assettypeid is an exact match, and a value that is not a number leaves the query
                // unfiltered.
                return int.TryParse(part, out var assetTypeId) ? query.Where(x => x.AssetTypeId == assetTypeId) : query;
            default:
                _logger.LogDebug("LoadVehiclesAsync: no filter on field [{field}]", field);
                return query;
        }
    }

    private static async Task<Response<VehicleDto>> ReloadAsync(IEvnoliaAssetDataContext context, string id, string method)
    {
        var vehicle = await Vehicles(context, true).FirstAsync(x => x.Id == id);
        return Response<VehicleDto>.Success(vehicle, "", method);
    }

    private static Response<VehicleDto> NotThere(string id, string method)
    {
        // A Success with an empty vehicle and the not-found text as the message, which lookup
        // callers check instead of an Error.
        return Response<VehicleDto>.Success(new VehicleDto(), $"Vehicle [{id}] not found", method);
    }

    private static async Task UpsertAsync(IEvnoliaAssetDataContext context, IList<VehicleDto> dtos,
        bool includePropsFromOnboardingFile, bool includeDeviceLatestOnline)
    {
        // Distinct ids let one query load all stored vehicles of the batch.
        var ids = dtos.Select(x => x.Id).Distinct().ToList();
        var stored = await context.Vehicles.Where(x => ids.Contains(x.Id)).ToDictionaryAsync(x => x.Id);
        foreach (var dto in dtos)
        {
            // A new vehicle is also put into stored, so a later dto with the same id in the batch
            // updates that entity instead of adding a second one.
            if (!stored.TryGetValue(dto.Id, out var vehicle))
            {
                vehicle = new VehicleDto { Id = dto.Id, LicensePlate = dto.LicensePlate, CommissionDate = dto.CommissionDate };
                context.Vehicles.Add(vehicle);
                stored.Add(dto.Id, vehicle);
            }

            Apply(vehicle, dto, includePropsFromOnboardingFile, includeDeviceLatestOnline);
        }
    }

    private static void Apply(VehicleDto vehicle, VehicleDto dto, bool includePropsFromOnboardingFile,
        bool includeDeviceLatestOnline)
    {
        // An empty name or an asset type id of 0 or less leaves the stored value.
        if (!string.IsNullOrEmpty(dto.Name))
        {
            vehicle.Name = dto.Name;
        }

        if (dto.AssetTypeId > 0)
        {
            vehicle.AssetTypeId = dto.AssetTypeId;
        }

        // A null value keeps what is stored; only a given value replaces it.
        vehicle.LicensePlate = dto.LicensePlate ?? vehicle.LicensePlate;
        vehicle.CommissionDate = dto.CommissionDate ?? vehicle.CommissionDate;

        if (includePropsFromOnboardingFile)
        {
            // The onboarding values are copied even when null, so a missing value in the file
            // clears the stored one.
            vehicle.Depo = dto.Depo;
            vehicle.Status = dto.Status;
            vehicle.ValidatorOk = dto.ValidatorOk;
            vehicle.ValidatorNok = dto.ValidatorNok;
            vehicle.R5IpAddress = dto.R5IpAddress;
            vehicle.R5PackageVersion = dto.R5PackageVersion;
            vehicle.R1IpAddress = dto.R1IpAddress;
            vehicle.R1PackageVersion = dto.R1PackageVersion;
        }

        if (includeDeviceLatestOnline)
        {
            // The last online and offline times of both VCGs are copied as given, null included.
            vehicle.LastVcg1Online = dto.LastVcg1Online;
            vehicle.LastVcg2Online = dto.LastVcg2Online;
            vehicle.LastVcg1Offline = dto.LastVcg1Offline;
            vehicle.LastVcg2Offline = dto.LastVcg2Offline;
        }
    }

    private async Task ReplaceProductsAsync(IEvnoliaAssetDataContext context, VehicleDto dto, bool isAllProducts)
    {
        // Products without a known product type are only counted for the warning; the filter below
        // drops them.
        var unknown = dto.Products.Count(x => x.ProductTypeId <= 0);
        if (unknown > 0)
        {
            _logger.LogWarning("SaveVehicleWithDetailsAsync: [{count}] products of vehicle [{vehicleId}] have no known product type, left out",
                unknown, dto.Id);
        }

        // One product per product type and module remains, the last one sent.
        var products = dto.Products
            .Where(x => x.ProductTypeId > 0)
            .GroupBy(x => (x.ProductTypeId, x.Module))
            .Select(x => x.Last())
            .ToList();

        // Only id, type and module of the stored products are read to decide what to delete.
        var storedProducts = await context.Products
            .Where(x => x.VehicleId == dto.Id)
            .Select(x => new { x.Id, x.ProductTypeId, x.Module })
            .ToListAsync();
        // For example, stored (5,"cam-1"), (6,"r5") and (7,"x") with one incoming (6,"r5") delete
        // cam-1 and r5 and keep x; the incoming r5 is then inserted.
        var replaced = storedProducts
            .Where(x => isAllProducts ||
                        x.Module.StartsWith(IpCameraModulePrefix, StringComparison.InvariantCultureIgnoreCase) ||
                        products.Any(p => p.ProductTypeId == x.ProductTypeId && p.Module == x.Module))
            .Select(x => x.Id)
            .ToList();
        if (replaced.Count > 0)
        {
            // The database deletes their property values with them.
            await context.Products.Where(x => replaced.Contains(x.Id)).ExecuteDeleteAsync();
        }

        // Every remaining incoming product is inserted as a new row; none of them duplicates a
        // kept product, since a kept one matches no incoming type and module.
        foreach (var product in products)
        {
            context.Products.Add(NewProduct(dto.Id, product));
        }

        // This save runs inside the caller's transaction and commits with it.
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// New entities are built instead of adding the dto, so no ids or links from the source are
    /// carried over.
    /// </summary>
    private static ProductDto NewProduct(string vehicleId, ProductDto source)
    {
        var product = new ProductDto
        {
            VehicleId = vehicleId,
            ProductTypeId = source.ProductTypeId,
            Module = source.Module,
            Payload = source.Payload
        };
        // Each property list takes the vehicle, product type and module keys from the new product.
        product.CpuProperties = NewProperties<CpuPropertyDto>(product, source.CpuProperties);
        product.PoeProperties = NewProperties<PoePropertyDto>(product, source.PoeProperties);
        product.SysProperties = NewProperties<SysPropertyDto>(product, source.SysProperties);
        product.VcgProperties = NewProperties<VcgPropertyDto>(product, source.VcgProperties);
        product.CamProperties = NewProperties<CamPropertyDto>(product, source.CamProperties);
        product.DemProperties = NewProperties<DemPropertyDto>(product, source.DemProperties);
        product.DpmProperties = NewProperties<DpmPropertyDto>(product, source.DpmProperties);
        return product;
    }

    private static List<T> NewProperties<T>(ProductDto product, IEnumerable<T> source) where T : ProductPropertyBaseDto, new()
    {
        // Values without a positive ProductTypePropertyId are dropped, and repeats of one property
        // id keep the last value; for example, values "a" then "b" for property 9 give one row
        // with "b".
        return source
            .Where(x => x.ProductTypePropertyId > 0)
            .GroupBy(x => x.ProductTypePropertyId)
            .Select(x => new T
            {
                VehicleId = product.VehicleId,
                ProductTypeId = product.ProductTypeId,
                Module = product.Module,
                ProductTypePropertyId = x.Key,
                Value = x.Last().Value
            })
            .ToList();
    }
}
