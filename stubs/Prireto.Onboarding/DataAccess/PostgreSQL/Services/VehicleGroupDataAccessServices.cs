// Stand-in for the maker's library Prireto.Onboarding (not served by any registry): the vehicle groups in PostgreSQL.
using Microsoft.EntityFrameworkCore;
using Prireto.Common.Core;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Onboarding.DataAccess.Domain;
using Prireto.Onboarding.DataAccess.Interfaces;
using Prireto.Onboarding.DataAccess.PostgreSQL.AppCode;
using Prireto.Onboarding.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Onboarding.DataAccess.PostgreSQL.Services;

/// <summary>
/// The vehicle groups of <c>onboarding.vehicle_groups</c>, in id order. The filter's name and description match as parts,
/// without case. An unknown id answers Error.
/// </summary>
public class VehicleGroupDataAccessServices : IVehicleGroupDataAccessServices
{
    private readonly IOnboardingDataContextFactory _contextFactory;

    public VehicleGroupDataAccessServices(IOnboardingDataContextFactory contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<Response<PagedResult<VehicleGroupDto>>> LoadVehicleGroupsAsync(VehicleGroupFilter? filter = null, PaginationParams? pagination = null)
    {
        await using var context = _contextFactory.Create();
        var query = context.VehicleGroups.AsNoTracking();
        var name = filter?.Name?.ToLower();
        var description = filter?.Description?.ToLower();
        if (!string.IsNullOrEmpty(name))
        {
            query = query.Where(x => x.Name.ToLower().Contains(name));
        }

        if (!string.IsNullOrEmpty(description))
        {
            query = query.Where(x => x.Description!.ToLower().Contains(description));
        }

        return Response<PagedResult<VehicleGroupDto>>.Success(await query.OrderBy(x => x.Id).ToPagedResultAsync(pagination));
    }

    public async Task<Response<VehicleGroupDto>> GetVehicleGroupByIdAsync(int id)
    {
        await using var context = _contextFactory.Create();
        var group = await context.VehicleGroups.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        return group is null ? NotFound<VehicleGroupDto>(id) : Response<VehicleGroupDto>.Success(group);
    }

    public async Task<Response<VehicleGroupDto>> CreateVehicleGroupAsync(VehicleGroupDto dto)
    {
        await using var context = _contextFactory.Create();
        dto.CreatedAt = dto.UpdatedAt = DateTime.UtcNow;
        context.VehicleGroups.Add(dto);
        await context.SaveChangesAsync();
        return Response<VehicleGroupDto>.Success(dto);
    }

    /// <summary>Takes the name and description of <paramref name="dto"/>; the creation time stays.</summary>
    public async Task<Response<VehicleGroupDto>> UpdateVehicleGroupAsync(VehicleGroupDto dto)
    {
        await using var context = _contextFactory.Create();
        var group = await context.VehicleGroups.FindAsync(dto.Id);
        if (group is null)
        {
            return NotFound<VehicleGroupDto>(dto.Id);
        }

        group.Name = dto.Name;
        group.Description = dto.Description;
        group.UpdatedAt = DateTime.UtcNow;
        await context.SaveChangesAsync();
        return Response<VehicleGroupDto>.Success(group);
    }

    public async Task<Response<bool>> DeleteVehicleGroupAsync(int id)
    {
        await using var context = _contextFactory.Create();
        var deleted = await context.VehicleGroups.Where(x => x.Id == id).ExecuteDeleteAsync();
        return deleted == 0 ? NotFound<bool>(id) : Response<bool>.Success(true);
    }

    /// <summary>Adds every group in one save: all or none.</summary>
    public async Task<Response<bool>> ImportVehicleGroupsAsync(IAsyncEnumerable<VehicleGroupDto> items)
    {
        await using var context = _contextFactory.Create();
        var now = DateTime.UtcNow;
        await foreach (var dto in items)
        {
            dto.CreatedAt = dto.UpdatedAt = now;
            context.VehicleGroups.Add(dto);
        }

        await context.SaveChangesAsync();
        return Response<bool>.Success(true);
    }

    private static Response<T> NotFound<T>(int id) => Response<T>.Error($"Vehicle group [{id}] not found");
}
