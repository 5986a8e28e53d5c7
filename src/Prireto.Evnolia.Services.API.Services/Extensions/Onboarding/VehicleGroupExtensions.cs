/*
 * Maps vehicle group filters, requests and dtos between the API and data layers; apart from the
 * Id, only Name and Description are copied.
 */
using Prireto.Onboarding.DataAccess.Domain;
using Prireto.Evnolia.Services.API.Domain.Onboarding.VehicleGroup;

namespace Prireto.Evnolia.Services.API.Services.Extensions.Onboarding;

public static class VehicleGroupExtensions
{
    public static VehicleGroupFilter ToFilter(this VehicleGroupFilterRequest filterRequest)
    {
        return new VehicleGroupFilter(filterRequest.Name, filterRequest.Description);
    }
    
    /// <summary>
    /// New groups always get SetKindUtc, unlike asset types, where the caller chooses; the Id is
    /// left unset for insertion.
    /// </summary>
    public static VehicleGroupDto ToCreateDto(this VehicleGroupRequest request)
    {
        var dto = new VehicleGroupDto
        {
            Name = request.Name,
            Description = request.Description
        };
        dto.SetKindUtc();
        return dto;
    }

    /// <summary>
    /// Takes the Id from the argument and skips SetKindUtc, so an update dto carries only the three
    /// copied values.
    /// </summary>
    public static VehicleGroupDto ToUpdateDto(this VehicleGroupRequest request, int id)
    {
        var dto = new VehicleGroupDto
        {
            Id = id,
            Name = request.Name,
            Description = request.Description
        };
        return dto;
    }

    public static VehicleGroupResponse ToResponse(this VehicleGroupDto dto)
    {
        return new VehicleGroupResponse
        (
            dto.Id,
            dto.Name,
            dto.Description
        );
    }

    /// <summary>
    /// Only the Id needs conversion, and it is rendered as text for the export row.
    /// </summary>
    public static VehicleGroupExportResult ToExportRow(this VehicleGroupDto vehicleGroup)
    {
        var export = new VehicleGroupExportResult
        {
            Id = vehicleGroup.Id.ToString(),
            Name = vehicleGroup.Name,
            Description = vehicleGroup.Description
        };

        return export;
    }
}
