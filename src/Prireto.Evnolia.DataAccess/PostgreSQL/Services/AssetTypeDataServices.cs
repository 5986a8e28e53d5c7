/*
 * Reads, creates, updates and deletes asset type rows, each operation in a sync and an async form
 * with matching bodies. Each opens its own data context and runs inside DataServiceCall with the
 * logger and the method name. Reads use no tracking. Updates load a tracked row and copy values
 * onto it with Apply, so SaveChanges writes the changes. Criteria lookups load the whole table and
 * filter it in memory through Filter. Deletes first look for vehicles that reference the type,
 * then issue a set-based delete.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>The asset types (asset.asset_types).</summary>
public class AssetTypeDataServices : IAssetTypeDataServices
{
    private readonly IEvnoliaAssetDataContextFactory _dataContextFactory;
    private readonly ILogger<AssetTypeDataServices> _logger;

    public AssetTypeDataServices(IEvnoliaAssetDataContextFactory dataContextFactory, ILoggerFactory loggerFactory)
    {
        _dataContextFactory = dataContextFactory;
        _logger = loggerFactory.CreateLogger<AssetTypeDataServices>();
    }

    public Response<IList<AssetTypeDto>> LoadAssetTypes()
    {
        return DataServiceCall.Run(_logger, nameof(LoadAssetTypes), () =>
        {
            using var context = _dataContextFactory.Create(nameof(LoadAssetTypes));
            // Sorting by id keeps repeated loads, and the criteria results built on them, in the
            // same order.
            IList<AssetTypeDto> result = context.AssetTypes.AsNoTracking().OrderBy(x => x.Id).ToList();
            return Response<IList<AssetTypeDto>>.Success(result, "", nameof(LoadAssetTypes));
        });
    }

    public Task<Response<IList<AssetTypeDto>>> LoadAssetTypesAsync()
    {
        return DataServiceCall.RunAsync(_logger, nameof(LoadAssetTypesAsync), async () =>
        {
            await using var context = _dataContextFactory.Create(nameof(LoadAssetTypesAsync));
            IList<AssetTypeDto> result = await context.AssetTypes.AsNoTracking().OrderBy(x => x.Id).ToListAsync();
            return Response<IList<AssetTypeDto>>.Success(result, "", nameof(LoadAssetTypesAsync));
        });
    }

    /// <summary>
    /// The asset types that meet the criteria. The callers' criteria compare with .NET string comparisons that SQL
    /// cannot express, so they are applied in memory to the (few) asset types.
    /// </summary>
    public Response<IList<AssetTypeDto>> LoadAssetTypesByCriteria(Expression<Func<AssetTypeDto, bool>> criteria)
    {
        // A failed load response goes on to Filter, which reissues it as an Error under this
        // method's name.
        var response = LoadAssetTypes();
        return Filter(response, criteria, nameof(LoadAssetTypesByCriteria));
    }

    public async Task<Response<IList<AssetTypeDto>>> LoadAssetTypesByCriteriaAsync(
        Expression<Func<AssetTypeDto, bool>> criteria)
    {
        var response = await LoadAssetTypesAsync();
        return Filter(response, criteria, nameof(LoadAssetTypesByCriteriaAsync));
    }

    public Response<AssetTypeDto> GetAssetTypeById(int id)
    {
        return DataServiceCall.Run(_logger, nameof(GetAssetTypeById), () =>
        {
            using var context = _dataContextFactory.Create(nameof(GetAssetTypeById));
            var assetType = context.AssetTypes.AsNoTracking().FirstOrDefault(x => x.Id == id);
            // A missing id gives an Error response, not a null value.
            return assetType is null
                ? NotFound<AssetTypeDto>(id, nameof(GetAssetTypeById))
                : Response<AssetTypeDto>.Success(assetType, "", nameof(GetAssetTypeById));
        });
    }

    public Task<Response<AssetTypeDto>> GetAssetTypeByIdAsync(int id)
    {
        return DataServiceCall.RunAsync(_logger, nameof(GetAssetTypeByIdAsync), async () =>
        {
            await using var context = _dataContextFactory.Create(nameof(GetAssetTypeByIdAsync));
            var assetType = await context.AssetTypes.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
            return assetType is null
                ? NotFound<AssetTypeDto>(id, nameof(GetAssetTypeByIdAsync))
                : Response<AssetTypeDto>.Success(assetType, "", nameof(GetAssetTypeByIdAsync));
        });
    }

    public Response<AssetTypeDto> CreateAssetType(AssetTypeDto dto)
    {
        return DataServiceCall.Run(_logger, nameof(CreateAssetType), () =>
        {
            // Validation runs before a context is created, so a blank Type returns the Error
            // without touching the database.
            if (!IsValid(dto, nameof(CreateAssetType), out var invalid))
            {
                return invalid;
            }

            using var context = _dataContextFactory.Create(nameof(CreateAssetType));
            // A new entity is built instead of adding dto itself, so dto is not tracked and any Id
            // it carries is not copied; the returned entity is the one that was saved.
            var assetType = NewAssetType(dto);
            context.AssetTypes.Add(assetType);
            context.SaveChanges();
            return Response<AssetTypeDto>.Success(assetType, "", nameof(CreateAssetType));
        });
    }

    public Task<Response<AssetTypeDto>> CreateAssetTypeAsync(AssetTypeDto dto)
    {
        return DataServiceCall.RunAsync(_logger, nameof(CreateAssetTypeAsync), async () =>
        {
            if (!IsValid(dto, nameof(CreateAssetTypeAsync), out var invalid))
            {
                return invalid;
            }

            await using var context = _dataContextFactory.Create(nameof(CreateAssetTypeAsync));
            var assetType = NewAssetType(dto);
            context.AssetTypes.Add(assetType);
            await context.SaveChangesAsync();
            return Response<AssetTypeDto>.Success(assetType, "", nameof(CreateAssetTypeAsync));
        });
    }

    public Response<AssetTypeDto> UpdateAssetType(AssetTypeDto dto)
    {
        return DataServiceCall.Run(_logger, nameof(UpdateAssetType), () =>
        {
            if (!IsValid(dto, nameof(UpdateAssetType), out var invalid))
            {
                return invalid;
            }

            using var context = _dataContextFactory.Create(nameof(UpdateAssetType));
            // The row is loaded with tracking, unlike the reads, so the property changes Apply
            // makes are detected and written by SaveChanges.
            var assetType = context.AssetTypes.FirstOrDefault(x => x.Id == dto.Id);
            if (assetType is null)
            {
                return NotFound<AssetTypeDto>(dto.Id, nameof(UpdateAssetType));
            }

            // Apply runs only after the row is found; a missing id returns NotFound and nothing is
            // saved.
            Apply(assetType, dto);
            context.SaveChanges();
            return Response<AssetTypeDto>.Success(assetType, "", nameof(UpdateAssetType));
        });
    }

    public Task<Response<AssetTypeDto>> UpdateAssetTypeAsync(AssetTypeDto dto)
    {
        return DataServiceCall.RunAsync(_logger, nameof(UpdateAssetTypeAsync), async () =>
        {
            if (!IsValid(dto, nameof(UpdateAssetTypeAsync), out var invalid))
            {
                return invalid;
            }

            await using var context = _dataContextFactory.Create(nameof(UpdateAssetTypeAsync));
            var assetType = await context.AssetTypes.FirstOrDefaultAsync(x => x.Id == dto.Id);
            if (assetType is null)
            {
                return NotFound<AssetTypeDto>(dto.Id, nameof(UpdateAssetTypeAsync));
            }

            Apply(assetType, dto);
            await context.SaveChangesAsync();
            return Response<AssetTypeDto>.Success(assetType, "", nameof(UpdateAssetTypeAsync));
        });
    }

    /// <summary>Deletes the asset type; an asset type that vehicles still have is kept (Error).</summary>
    public Response<bool> DeleteAssetType(int id)
    {
        return DataServiceCall.Run(_logger, nameof(DeleteAssetType), () =>
        {
            using var context = _dataContextFactory.Create(nameof(DeleteAssetType));
            // The reference check comes first: when any vehicle has this AssetTypeId, the InUse
            // error returns and no delete is sent.
            if (context.Vehicles.Any(x => x.AssetTypeId == id))
            {
                return InUse(id, nameof(DeleteAssetType));
            }

            // ExecuteDelete sends one DELETE without loading the row and returns the affected row
            // count: 0 means no row had this id and gives NotFound, while 1 gives Success(true).
            var deleted = context.AssetTypes.Where(x => x.Id == id).ExecuteDelete();
            return deleted == 0
                ? NotFound<bool>(id, nameof(DeleteAssetType))
                : Response<bool>.Success(true, "", nameof(DeleteAssetType));
        });
    }

    public Task<Response<bool>> DeleteAssetTypeAsync(int id)
    {
        return DataServiceCall.RunAsync(_logger, nameof(DeleteAssetTypeAsync), async () =>
        {
            await using var context = _dataContextFactory.Create(nameof(DeleteAssetTypeAsync));
            if (await context.Vehicles.AnyAsync(x => x.AssetTypeId == id))
            {
                return InUse(id, nameof(DeleteAssetTypeAsync));
            }

            var deleted = await context.AssetTypes.Where(x => x.Id == id).ExecuteDeleteAsync();
            return deleted == 0
                ? NotFound<bool>(id, nameof(DeleteAssetTypeAsync))
                : Response<bool>.Success(true, "", nameof(DeleteAssetTypeAsync));
        });
    }

    private static Response<IList<AssetTypeDto>> Filter(Response<IList<AssetTypeDto>> response,
        Expression<Func<AssetTypeDto, bool>> criteria, string method)
    {
        // A failed load keeps its message but is reissued under the calling method's name; Value
        // is read only on success.
        if (!response.IsSuccess)
        {
            return Response<IList<AssetTypeDto>>.Error(response.Message, method);
        }

        // Compile builds a delegate on each call, and LINQ to Objects runs it over the loaded
        // list; an empty list or no match gives an empty Success.
        IList<AssetTypeDto> result = response.Value.Where(criteria.Compile()).ToList();
        return Response<IList<AssetTypeDto>>.Success(result, "", method);
    }

    private static bool IsValid(AssetTypeDto dto, string method, out Response<AssetTypeDto> invalid)
    {
        // The Error response is built on every call and handed out even on success, and callers
        // use it only when the method returns false. Only Type is checked, so the other fields may
        // be empty.
        invalid = Response<AssetTypeDto>.Error("An asset type needs a type", method);
        return !string.IsNullOrWhiteSpace(dto.Type);
    }

    /// <summary>
    /// Copies the listed fields but not Id, so the new row's key does not come from the caller.
    /// </summary>
    private static AssetTypeDto NewAssetType(AssetTypeDto dto)
    {
        return new AssetTypeDto
        {
            Class = dto.Class,
            Type = dto.Type,
            ShortName = dto.ShortName,
            Concession = dto.Concession,
            ConfigId = dto.ConfigId,
            FleetIds = dto.FleetIds,
            MinVehicleNo = dto.MinVehicleNo,
            MaxVehicleNo = dto.MaxVehicleNo
        };
    }

    /// <summary>
    /// Takes the values the API changes (type, short name, concession, configuration). The API's update carries
    /// no class, fleet ids or vehicle number range: the stored ones stay unless the update gives them.
    /// </summary>
    private static void Apply(AssetTypeDto assetType, AssetTypeDto dto)
    {
        // These four are overwritten on every update, so a null ShortName or Concession in the
        // update clears the stored one.
        assetType.Type = dto.Type;
        assetType.ShortName = dto.ShortName;
        assetType.Concession = dto.Concession;
        assetType.ConfigId = dto.ConfigId;
        // A null or empty Class leaves the stored class as is: stored 'A' with an update Class of
        // '' stays 'A'.
        if (!string.IsNullOrEmpty(dto.Class))
        {
            assetType.Class = dto.Class;
        }

        // Only null counts as absent: stored MinVehicleNo 100 with a null update value stays 100,
        // while an update value of 0 replaces it. In the same way an empty FleetIds replaces the
        // stored one.
        assetType.FleetIds = dto.FleetIds ?? assetType.FleetIds;
        assetType.MinVehicleNo = dto.MinVehicleNo ?? assetType.MinVehicleNo;
        assetType.MaxVehicleNo = dto.MaxVehicleNo ?? assetType.MaxVehicleNo;
    }

    /// <summary>
    /// It is generic so the same message serves the lookup, update and delete results.
    /// </summary>
    private static Response<T> NotFound<T>(int id, string method)
    {
        return Response<T>.Error($"Asset type [{id}] not found", method);
    }

    private static Response<bool> InUse(int id, string method)
    {
        return Response<bool>.Error($"Asset type [{id}] is still the asset type of vehicles", method);
    }
}
