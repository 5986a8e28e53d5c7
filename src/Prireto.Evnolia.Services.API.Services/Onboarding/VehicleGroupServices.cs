/*
 * Wraps the vehicle group data access layer for the API. Each method calls one data access method,
 * maps the returned DTOs to response models through extension methods, and repackages the outcome
 * as a Response. Read, create and update failures become Warning responses carrying the data
 * access message, while import and export failures become Errors. Import parses an Excel stream
 * row by row and checks names against each other and against stored groups. It writes to the data
 * layer only when every row passes. Export loads the groups and returns them as workbook bytes.
 */
using ClosedXML.Excel;

using Prireto.Common.Core;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Common.Core.Utils;
using Prireto.Onboarding.DataAccess.Domain;
using Prireto.Onboarding.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Domain.Onboarding.VehicleGroup;
using Prireto.Evnolia.Services.API.Interfaces.Onboarding;
using Prireto.Evnolia.Services.API.Services.Extensions.Onboarding;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.Onboarding;

public class VehicleGroupServices : IVehicleGroupServices
{
    private readonly IVehicleGroupDataAccessServices _vehicleGroupDataAccessServices;
    private readonly ILogger<VehicleGroupServices> _logger;

    public VehicleGroupServices(
        IVehicleGroupDataAccessServices dataAccessServices,
        ILoggerFactory loggerFactory)
    {
        _vehicleGroupDataAccessServices = dataAccessServices;
        _logger = loggerFactory.CreateLogger<VehicleGroupServices>();
    }

    public async Task<Response<PagedResult<VehicleGroupResponse>>> LoadVehicleGroupsAsync(
        VehicleGroupFilterRequest? request = null,
        PaginationParams? pagination = null)
    {
        // A null request becomes a null filter, and a null pagination is passed on unchanged.
        var responseFromDataAccess =
            await _vehicleGroupDataAccessServices.LoadVehicleGroupsAsync(request?.ToFilter(), pagination);

        if (!responseFromDataAccess.IsSuccess)
        {
            // On failure, an empty page is returned instead of null, together with the data access
            // message.
            return Response<PagedResult<VehicleGroupResponse>>.Warning(new PagedResult<VehicleGroupResponse>(),
                responseFromDataAccess.Message, nameof(LoadVehicleGroupsAsync));
        }

        var items = responseFromDataAccess.Value.Items.Select(x => x.ToResponse()).ToList();

        // Paging metadata is copied straight from the data layer; only the items are mapped.
        var result = new PagedResult<VehicleGroupResponse>()
        {
            Items = items,
            TotalCount = responseFromDataAccess.Value.TotalCount,
            PageNumber = responseFromDataAccess.Value.PageNumber,
            PageSize = responseFromDataAccess.Value.PageSize
        };

        return Response<PagedResult<VehicleGroupResponse>>.Success(result, string.Empty, nameof(LoadVehicleGroupsAsync));
    }

    public async Task<Response<VehicleGroupResponse>> GetVehicleGroupByIdAsync(int id)
    {
        var responseFromDataAccess = await _vehicleGroupDataAccessServices.GetVehicleGroupByIdAsync(id);

        if (!responseFromDataAccess.IsSuccess)
        {
            // On failure the value is null, so callers must check the response status before
            // reading it.
            return Response<VehicleGroupResponse>.Warning(null, responseFromDataAccess.Message, nameof(GetVehicleGroupByIdAsync));
        }

        return Response<VehicleGroupResponse>.Success(responseFromDataAccess.Value.ToResponse(), string.Empty, nameof(GetVehicleGroupByIdAsync));
    }

    public async Task<Response<VehicleGroupResponse>> CreateVehicleGroupAsync(VehicleGroupRequest request)
    {
        var responseFromDataAccess = await _vehicleGroupDataAccessServices.CreateVehicleGroupAsync(request.ToCreateDto());

        if (!responseFromDataAccess.IsSuccess)
        {
            return Response<VehicleGroupResponse>.Warning(null, responseFromDataAccess.Message, nameof(CreateVehicleGroupAsync));
        }

        return Response<VehicleGroupResponse>.Success(responseFromDataAccess.Value.ToResponse(), string.Empty, nameof(CreateVehicleGroupAsync));
    }

    public async Task<Response<VehicleGroupResponse>> UpdateVehicleGroupAsync(VehicleGroupRequest request, int id)
    {
        // The separate id argument is what ToUpdateDto receives to identify the group to update.
        var responseFromDataAccess = await _vehicleGroupDataAccessServices.UpdateVehicleGroupAsync(request.ToUpdateDto(id));

        if (!responseFromDataAccess.IsSuccess)
        {
            return Response<VehicleGroupResponse>.Warning(null, responseFromDataAccess.Message, nameof(UpdateVehicleGroupAsync));
        }

        return Response<VehicleGroupResponse>.Success(responseFromDataAccess.Value.ToResponse(), string.Empty, nameof(UpdateVehicleGroupAsync));
    }

    public async Task<Response<bool>> DeleteVehicleGroupAsync(int id)
    {
        var responseFromDataAccess = await _vehicleGroupDataAccessServices.DeleteVehicleGroupAsync(id);
        // The data access response is passed through as is, with its own status and message.
        return responseFromDataAccess;
    }

    public async Task<Response<VehicleGroupImportResult>> ImportVehicleGroupsAsync(Stream stream)
    {
        // The groups are loaded with no filter or paging arguments, and the existing names come
        // from the items of this one result.
        var existingResponse = await _vehicleGroupDataAccessServices.LoadVehicleGroupsAsync();
        if (!existingResponse.IsSuccess)
        {
            return Response<VehicleGroupImportResult>.Error(existingResponse.Message, nameof(ImportVehicleGroupsAsync));
        }
        var existingItems = existingResponse.IsSuccess ? existingResponse.Value.Items : new List<VehicleGroupDto>();
        // The comparison ignores case, so a stored group "Trucks" blocks an import row named
        // "trucks".
        var existingNames = new HashSet<string>(existingItems.Select(x => x.Name), StringComparer.OrdinalIgnoreCase);

        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var rows = new List<VehicleGroupImportRowResult>();
        // The callback runs for each row. It records every row in rows, valid or not, and returns
        // a null DTO with its errors for a rejected row.
        var result = ExcelHelper.Transform<VehicleGroupDto>(stream, row =>
        {
            var name = row.GetColumnName("name");
            var description = row.GetColumnName("description");

            var errors = new List<string>();

            // The checks are exclusive and run in order: empty name, then a repeat within the
            // file, then a clash with a stored group, so a row gets at most one error. Only
            // non-empty names reach seenNames.Add, and the first occurrence is accepted. With rows
            // "Vans" then "vans", only the second row is flagged.
            if (string.IsNullOrWhiteSpace(name))
            {
                errors.Add("Name cannot be empty");
            }
            else if (!seenNames.Add(name))
            {
                // Comparer case-insensitive, dus dit vangt dubbelen ook zonder exacte hoofdletters
                errors.Add($"Duplicate name '{name}' in file");
            }
            else if (existingNames.Contains(name))
            {
                errors.Add($"Vehicle group '{name}' already exists");
            }

            rows.Add(new VehicleGroupImportRowResult
            {
                RowNumber = row.RowNumber(),
                Name = name,
                Description = description,
                Errors = errors
            });

            if (errors.Count > 0)
                return (null, errors);

            var dto = new VehicleGroupDto
            {
                Name = name,
                Description = description
            };

            return (dto, errors);
        }, false);

        // A file with no rows counts as invalid. One bad row also blocks the whole import, so
        // nothing is written.
        var isValid = rows.Count > 0 && rows.All(x => x.Errors.Count == 0);

        var importResult = new VehicleGroupImportResult
        {
            IsValid = isValid,
            Rows = rows.OrderBy(x => x.RowNumber).ToList()
        };

        if (!isValid)
        {
            return Response<VehicleGroupImportResult>.Warning(importResult, "There are validation errors in the data", nameof(ImportVehicleGroupsAsync));
        }

        // This check comes after validation, so a file with row errors reports those errors and
        // not this parse failure.
        if (result.Data is null)
        {
            return Response<VehicleGroupImportResult>.Error("Failed to parse the uploaded file", nameof(ImportVehicleGroupsAsync));
        }

        // The data layer receives only the parsed DTOs; the row report in importResult is what the
        // caller gets back on success.
        var importResponse = await _vehicleGroupDataAccessServices.ImportVehicleGroupsAsync(result.Data);

        if (!importResponse.IsSuccess)
        {
            // Here the data access message is replaced by a fixed text, and the row report is not
            // returned.
            return Response<VehicleGroupImportResult>.Error("Failed to import vehicle groups", nameof(ImportVehicleGroupsAsync));
        }

        return Response<VehicleGroupImportResult>.Success(importResult, string.Empty, nameof(ImportVehicleGroupsAsync));
    }

    public async Task<Response<byte[]>> ExportVehicleGroupsAsync()
    {
        var responseFromDataAccess = await _vehicleGroupDataAccessServices.LoadVehicleGroupsAsync();

        if (!responseFromDataAccess.IsSuccess)
        {
            return Response<byte[]>.Error(responseFromDataAccess.Message, nameof(ExportVehicleGroupsAsync));
        }

        // Each group is turned into an export row by ToExportRow.
        var items = responseFromDataAccess.Value.Items.Select(x => x.ToExportRow());

        // The workbook stream is copied into a MemoryStream, and its bytes are taken with ToArray
        // before both streams are disposed when the method exits.
        await using var excelStream = ExcelHelper.ExportStream(items);
        using var memoryStream = new MemoryStream();
        await excelStream.CopyToAsync(memoryStream);

        return Response<byte[]>.Success(memoryStream.ToArray(), "", nameof(ExportVehicleGroupsAsync));
    }
}
