// Stand-in for the maker's library Prireto.Onboarding (not served by any registry): the asset types in PostgreSQL.
using Microsoft.EntityFrameworkCore;
using Prireto.Common.Core;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Onboarding.DataAccess.Domain;
using Prireto.Onboarding.DataAccess.Interfaces;
using Prireto.Onboarding.DataAccess.PostgreSQL.AppCode;
using Prireto.Onboarding.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Onboarding.DataAccess.PostgreSQL.Services;

/// <summary>
/// The asset types of <c>onboarding.asset_types</c>, in id order. The filter's name matches a part of the short name
/// without case; concession, class and type match whole; a vehicle number matches the asset types whose fleet ids
/// (comma separated) list it, or whose vehicle number range holds it. An unknown id answers Error.
/// </summary>
public class AssetTypeDataAccessServices : IAssetTypeDataAccessServices
{
    private readonly IOnboardingDataContextFactory _contextFactory;

    public AssetTypeDataAccessServices(IOnboardingDataContextFactory contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<Response<PagedResult<AssetTypeDto>>> LoadAssetTypesAsync(AssetTypeFilter? filter = null, PaginationParams? pagination = null)
    {
        await using var context = _contextFactory.Create();
        var query = context.AssetTypes.AsNoTracking();
        if (filter is not null)
        {
            var name = filter.Name?.ToLower();
            if (!string.IsNullOrEmpty(name))
            {
                query = query.Where(x => x.ShortName.ToLower().Contains(name));
            }

            if (!string.IsNullOrEmpty(filter.Concession))
            {
                query = query.Where(x => x.Concession == filter.Concession);
            }

            if (!string.IsNullOrEmpty(filter.Class))
            {
                query = query.Where(x => x.Class == filter.Class);
            }

            if (!string.IsNullOrEmpty(filter.Type))
            {
                query = query.Where(x => x.Type == filter.Type);
            }

            if (!string.IsNullOrEmpty(filter.VehicleNumber))
            {
                var fleetId = $",{filter.VehicleNumber.Trim().ToLower()},";
                int? number = int.TryParse(filter.VehicleNumber, out var parsed) ? parsed : null;
                query = query.Where(x => ("," + x.FleetIds.Replace(" ", "").ToLower() + ",").Contains(fleetId) ||
                                         (x.MinVehicleNo <= number && x.MaxVehicleNo >= number));
            }
        }

        return Response<PagedResult<AssetTypeDto>>.Success(await query.OrderBy(x => x.Id).ToPagedResultAsync(pagination));
    }

    public async Task<Response<AssetTypeDto>> GetAssetTypeByIdAsync(int id)
    {
        await using var context = _contextFactory.Create();
        var assetType = await context.AssetTypes.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        return assetType is null ? NotFound<AssetTypeDto>(id) : Response<AssetTypeDto>.Success(assetType);
    }

    public async Task<Response<AssetTypeDto>> CreateAssetTypeAsync(AssetTypeDto dto)
    {
        await using var context = _contextFactory.Create();
        dto.CreatedAt = dto.UpdatedAt = DateTime.UtcNow;
        context.AssetTypes.Add(dto);
        await context.SaveChangesAsync();
        return Response<AssetTypeDto>.Success(dto);
    }

    /// <summary>Takes every value of <paramref name="dto"/>; the creation time stays.</summary>
    public async Task<Response<AssetTypeDto>> UpdateAssetTypeAsync(AssetTypeDto dto)
    {
        await using var context = _contextFactory.Create();
        var assetType = await context.AssetTypes.FindAsync(dto.Id);
        if (assetType is null)
        {
            return NotFound<AssetTypeDto>(dto.Id);
        }

        dto.CreatedAt = assetType.CreatedAt;
        dto.UpdatedAt = DateTime.UtcNow;
        context.Entry(assetType).CurrentValues.SetValues(dto);
        await context.SaveChangesAsync();
        return Response<AssetTypeDto>.Success(assetType);
    }

    public async Task<Response<bool>> DeleteAssetTypeAsync(int id)
    {
        await using var context = _contextFactory.Create();
        var deleted = await context.AssetTypes.Where(x => x.Id == id).ExecuteDeleteAsync();
        return deleted == 0 ? NotFound<bool>(id) : Response<bool>.Success(true);
    }

    /// <summary>Adds every asset type in one save: all or none.</summary>
    public async Task<Response<bool>> ImportAssetTypesAsync(IAsyncEnumerable<AssetTypeDto> items)
    {
        await using var context = _contextFactory.Create();
        var now = DateTime.UtcNow;
        await foreach (var dto in items)
        {
            dto.CreatedAt = dto.UpdatedAt = now;
            context.AssetTypes.Add(dto);
        }

        await context.SaveChangesAsync();
        return Response<bool>.Success(true);
    }

    private static Response<T> NotFound<T>(int id) => Response<T>.Error($"Asset type [{id}] not found");
}
