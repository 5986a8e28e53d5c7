/*
 * Converts vehicle-group API requests into data-access filters and DTOs, and DTOs back into domain
 * objects and spreadsheet export rows. The service layer calls these on the way into the data
 * layer and again on the results it gets back.
 */
using Prireto.Onboarding.DataAccess.Domain;
using Prireto.Evnolia.Services.API.Domain.Onboarding;

namespace Prireto.Evnolia.Services.API.Services.Extensions
{
    public static class VehicleGroupExtensions
    {
        public static VehicleGroupFilter ToVehicleGroupFilter(this VehicleGroupFilterRequest filterRequest)
        {
            return new VehicleGroupFilter(filterRequest.Name, filterRequest.Description);
        }

        /// <summary>
        /// Builds a DTO for a new group with no Id or LastUpdate set, then calls SetKindUtc with
        /// false.
        /// </summary>
        public static VehicleGroupDto ToCreateDto(this VehicleGroupRequest request)
        {
            var dto = new VehicleGroupDto()
            {
                Name = request.Name,
                Description = request.Description
            };

            dto.SetKindUtc(false);

            return dto;
        }

        /// <summary>
        /// Unlike the create mapping, this one carries the route id and stamps LastUpdate with the
        /// current UTC time before calling SetKindUtc with true.
        /// </summary>
        public static VehicleGroupDto ToUpdateDto(this VehicleGroupRequest request, int id)
        {
            var dto = new VehicleGroupDto()
            {
                Id = id,
                Name = request.Name,
                Description = request.Description,
                LastUpdate = DateTime.UtcNow
            };

            dto.SetKindUtc(true);

            return dto;
        }

        public static VehicleGroup ToVehicleGroup(this VehicleGroupDto dto)
        {
            return new VehicleGroup(
                dto.Id,
                dto.Name,
                dto.Description
            );
        }

        /// <summary>
        /// The numeric Id becomes a string column, so an unsaved DTO with Id 0 exports as "0".
        /// </summary>
        public static VehicleGroupExportRow ToExportRow(this VehicleGroupDto vehicleGroup)
        {
            return new VehicleGroupExportRow
            {
                Id = vehicleGroup.Id.ToString(),
                Name = vehicleGroup.Name,
                Description = vehicleGroup.Description
            };
        }
    }
}
