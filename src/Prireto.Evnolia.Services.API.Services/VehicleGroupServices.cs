/*
 * Handles vehicle-group operations by mapping requests to DTOs, calling the data-access service
 * and wrapping the mapped results in Response objects. Loading, reading, creating and updating
 * turn data-layer failures into Warning responses. Import and export failures become Errors
 * instead. Import loads every existing group first, then checks the uploaded rows against those
 * names and against one another. It only writes to the data layer when every row passes.
 */
using Prireto.Common.Core;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Onboarding.DataAccess.Domain;
using Prireto.Onboarding.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Domain.Onboarding;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.Extensions;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core.Utils;

namespace Prireto.Evnolia.Services.API.Services
{
    public class VehicleGroupServices : IVehicleGroupServices
    {
        private IVehicleGroupDataAccessServices _dataAccessServices;
        private readonly ILogger<VehicleGroupServices> _logger;

        public VehicleGroupServices(IVehicleGroupDataAccessServices dataAccessServices, ILoggerFactory loggerFactory)
        {
            _dataAccessServices = dataAccessServices;
            _logger = loggerFactory.CreateLogger<VehicleGroupServices>();
        }

        /// <summary>
        /// On failure this returns a Warning that holds an empty page rather than null. On success
        /// each DTO is mapped to a domain VehicleGroup, and the data layer's total count, page
        /// number and page size are kept unchanged.
        /// </summary>
        public async Task<Response<PagedResult<VehicleGroup>>> LoadVehicleGroupsAsync(VehicleGroupFilterRequest? request = null, PaginationParams? pagination = null)
        {
            var result = await _dataAccessServices.LoadVehicleGroupsAsync(request?.ToVehicleGroupFilter(), pagination);

            if (!result.IsSuccess)
                return Response<PagedResult<VehicleGroup>>.Warning(new PagedResult<VehicleGroup>(), result.Message, nameof(LoadVehicleGroupsAsync));

            var mapAssetGroups = result.Value.Items.Select(x => x.ToVehicleGroup()).ToList();

            var response = new PagedResult<VehicleGroup>()
            {
                Items = mapAssetGroups,
                TotalCount = result.Value.TotalCount,
                PageNumber = result.Value.PageNumber,
                PageSize = result.Value.PageSize
            };

            return Response<PagedResult<VehicleGroup>>.Success(response, "", nameof(LoadVehicleGroupsAsync));
        }

        public async Task<Response<VehicleGroup>> GetVehicleGroupByIdAsync(int id)
        {
            var result = await _dataAccessServices.GetVehicleGroupByIdAsync(id);

            return !result.IsSuccess
                ? Response<VehicleGroup>.Warning(null, result.Message, nameof(GetVehicleGroupByIdAsync))
                : Response<VehicleGroup>.Success(result.Value.ToVehicleGroup(), "", nameof(GetVehicleGroupByIdAsync));
        }

        public async Task<Response<VehicleGroup>> CreateVehicleGroupAsync(VehicleGroupRequest request)
        {
            var result = await _dataAccessServices.CreateVehicleGroupAsync(request.ToCreateDto());

            return !result.IsSuccess
                ? Response<VehicleGroup>.Warning(null, result.Message, nameof(CreateVehicleGroupAsync))
                : Response<VehicleGroup>.Success(result.Value.ToVehicleGroup(), "", nameof(CreateVehicleGroupAsync));
        }

        public async Task<Response<VehicleGroup>> UpdateVehicleGroupAsync(VehicleGroupRequest request, int id)
        {
            var result = await _dataAccessServices.UpdateVehicleGroupAsync(request.ToUpdateDto(id));
            
            return !result.IsSuccess
                ? Response<VehicleGroup>.Warning(null, result.Message, nameof(UpdateVehicleGroupAsync))
                : Response<VehicleGroup>.Success(result.Value.ToVehicleGroup(), "", nameof(UpdateVehicleGroupAsync));
        }

        /// <summary>
        /// Returns the data-access response as is, with no mapping or re-wrapping.
        /// </summary>
        public async Task<Response<bool>> DeleteVehicleGroupAsync(int id)
        {
            var result = await _dataAccessServices.DeleteVehicleGroupAsync(id);
            return result;
        }

        public async Task<Response<VehicleGroupImportResult>> ImportVehicleGroupsAsync(Stream stream)
        {
            // Fetch all existing vehicle groups to check for duplicate names
            var existingGroupsResponse = await _dataAccessServices.LoadVehicleGroupsAsync(null, null);
            if (!existingGroupsResponse.IsSuccess)
            {
                return Response<VehicleGroupImportResult>.Error(existingGroupsResponse.Message, nameof(ImportVehicleGroupsAsync));
            }
            var existingGroups = existingGroupsResponse.IsSuccess
                ? existingGroupsResponse.Value.Items
                : new List<VehicleGroupDto>();

            // Both sets ignore case, so a file row "Fleet A" clashes with an existing group "fleet
            // a".
            var existingNames = new HashSet<string>(existingGroups.Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
            var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var rows = new List<VehicleGroupImportRowResult>();

            // The row callback fills the captured seenNames and rows collections as a side effect,
            // and it returns either a DTO or null with that row's errors.
            var excelResult = ExcelHelper.Transform(stream, row =>
            {
                var name = row.GetColumnName("name");
                var description = row.GetColumnName("description");

                var errors = new List<string>();

                // Only the first failing check is recorded for each row. seenNames.Add runs before
                // the check against existing names, so a name that already exists is still counted
                // as seen. For example, if rows 2 and 5 both hold an existing name, row 2 gets
                // "already exists" and row 5 gets "Duplicate name".
                if (string.IsNullOrWhiteSpace(name))
                {
                    errors.Add("Name cannot be empty");
                }
                else if (!seenNames.Add(name))
                {
                    errors.Add($"Duplicate name '{name}' in file");
                }
                else if (existingNames.Contains(name))
                {
                    errors.Add($"Vehicle group '{name}' already exists");
                }

                // Each row is recorded whether or not it passed, so the caller sees per-row errors
                // for the whole file.
                rows.Add(new VehicleGroupImportRowResult
                {
                    RowNumber = row.RowNumber(),
                    Name = name,
                    Description = description,
                    Errors = errors
                });

                if (errors.Count > 0)
                    return (null, errors);

                var createDto = new VehicleGroupDto { Name = name, Description = description };
                return (createDto, errors);
            }, false);

            // A file with no data rows counts as invalid and produces the validation Warning, not
            // an empty successful import.
            var isValid = rows.Count > 0 && rows.All(x => x.Errors.Count == 0);

            var result = new VehicleGroupImportResult
            {
                IsValid = isValid,
                Rows = rows.OrderBy(x => x.RowNumber).ToList()
            };

            // Validation is reported before the parse result is checked. The Warning returns the
            // full row list so the client can show the errors.
            if (!isValid)
                return Response<VehicleGroupImportResult>.Warning(result, "There are validation errors in the data", nameof(ImportVehicleGroupsAsync));

            if (excelResult.Data == null)
                return Response<VehicleGroupImportResult>.Error("Failed to parse the uploaded file", nameof(ImportVehicleGroupsAsync));

            // The parsed DTOs are sent as one batch. Any failure there replaces the data layer's
            // message with a fixed one.
            var importResult = await _dataAccessServices.ImportVehicleGroupsAsync(excelResult.Data);

            if (!importResult.IsSuccess)
                return Response<VehicleGroupImportResult>.Error("Failed to import vehicle groups", nameof(ImportVehicleGroupsAsync));

            return Response<VehicleGroupImportResult>.Success(result, "", nameof(ImportVehicleGroupsAsync));
        }

        /// <summary>
        /// Exports every group by loading with no filter and no paging.
        /// </summary>
        public async Task<Response<byte[]>> ExportVehicleGroupsAsync()
        {
            var result = await _dataAccessServices.LoadVehicleGroupsAsync(null, null);

            if (!result.IsSuccess)
                return Response<byte[]>.Error(result.Message, nameof(ExportVehicleGroupsAsync));

            var rows = result.Value.Items.Select(x => x.ToExportRow());

            // The export stream is copied into memory so its bytes can be returned after both
            // streams are disposed at the end of the method.
            await using var stream = ExcelHelper.ExportStream(rows, null);
            using var memoryStream = new MemoryStream();
            await stream.CopyToAsync(memoryStream);

            return Response<byte[]>.Success(memoryStream.ToArray(), "", nameof(ExportVehicleGroupsAsync));
        }
    }
}
