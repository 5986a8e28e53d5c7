/*
 * Sits between callers and the asset type data access layer: it maps stored DTOs to response
 * shapes and wraps data-layer failures in warning or error responses. Create, update and
 * spreadsheet import share one validation path, where LoadUniqueFields builds sets of already
 * stored values plus empty "seen" sets, and FindInvalidatedFields checks required, integer and
 * uniqueness rules against them. The seen sets grow as each request is validated, so one
 * UniqueFields instance held across an import catches values repeated within the file. Create and
 * update build a fresh instance per call. Export reads asset types through the load call with no
 * filter or paging arguments and returns a spreadsheet as bytes.
 */
using ClosedXML.Excel;
using Prireto.Common.Core;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Common.Core.Utils;
using Prireto.Onboarding.DataAccess.Domain;
using Prireto.Onboarding.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Domain.Onboarding.AssetType;
using Prireto.Evnolia.Services.API.Interfaces.Onboarding;
using Prireto.Evnolia.Services.API.Services.Extensions.Onboarding;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.Onboarding;

public class AssetTypeServices : IAssetTypeServices
{
    private IAssetTypeDataAccessServices _dataAccessServices;
    private readonly ILogger<AssetTypeServices> _logger;

    public AssetTypeServices(IAssetTypeDataAccessServices dataAccessServices, ILoggerFactory loggerFactory)
    {
        this._dataAccessServices = dataAccessServices;
        this._logger = loggerFactory.CreateLogger<AssetTypeServices>();
    }

    public async Task<Response<PagedResult<AssetTypeResponse>>> LoadAssetTypesAsync(
        AssetTypeFilterRequest? request = null, PaginationParams? pagination = null)
    {
        // A null request gives a null filter through the null-conditional call.
        var response = await _dataAccessServices.LoadAssetTypesAsync(request?.ToFilter(), pagination);
        
        
        // A failed load returns a warning carrying an empty page, not an error, so callers still
        // get a non-null result.
        if (!response.IsSuccess) return Response<PagedResult<AssetTypeResponse>>.Warning(new PagedResult<AssetTypeResponse>(), response.Message, nameof(LoadAssetTypesAsync));
        
        var items = response.Value.Items.Select(x => x.ToResponse()).ToList();
        // Paging metadata is copied from the data layer, so TotalCount reflects the stored query
        // rather than the mapped list.
        var result = new PagedResult<AssetTypeResponse>() { Items = items, TotalCount = response.Value.TotalCount, PageNumber = response.Value.PageNumber, PageSize = response.Value.PageSize };
        
        return Response<PagedResult<AssetTypeResponse>>.Success(result, "", nameof(LoadAssetTypesAsync));
    }
    
    public async Task<Response<AssetTypeResponse>> GetAssetTypeByIdAsync(int id)
    {
        var response = await _dataAccessServices.GetAssetTypeByIdAsync(id);

        if (!response.IsSuccess) return Response<AssetTypeResponse>.Warning(null, response.Message, nameof(GetAssetTypeByIdAsync));

        var result = response.Value.ToResponse();
        
        return Response<AssetTypeResponse>.Success(result, "", nameof(GetAssetTypeByIdAsync));
    }

    public async Task<Response<AssetTypeResponse>> CreateAssetTypeAsync(AssetTypeRequest request)
    {
        // No id is excluded here, so a match against any stored asset type counts as "already
        // exists".
        var uniqueFields = await LoadUniqueFields();
        var invalidFields = FindInvalidatedFields(request, uniqueFields);
        if (invalidFields.Any()) return Response<AssetTypeResponse>.Warning(null, string.Join("; ", invalidFields), nameof(CreateAssetTypeAsync));

        // Import builds its DTOs with false instead of true.
        var dto = request.ToCreateDto(true);
        var response = await _dataAccessServices.CreateAssetTypeAsync(dto);
        
        if (!response.IsSuccess) return Response<AssetTypeResponse>.Warning(null, response.Message, nameof(CreateAssetTypeAsync));
        
        var result = response.Value.ToResponse();
        
        return Response<AssetTypeResponse>.Success(result, "", nameof(CreateAssetTypeAsync));
    }

    public async Task<Response<AssetTypeResponse>> UpdateAssetTypeAsync(AssetTypeRequest request, int id)
    {
        // The record being updated is left out of the existing sets, so keeping its own short
        // name, fleet IDs or vehicle numbers is not a conflict.
        var uniqueFields = await LoadUniqueFields(id);
        var invalidFields = FindInvalidatedFields(request, uniqueFields);
        if (invalidFields.Any()) return Response<AssetTypeResponse>.Warning(null, string.Join("; ", invalidFields), nameof(UpdateAssetTypeAsync));
        
        var dto = request.ToUpdateDto(id);
        var response = await _dataAccessServices.UpdateAssetTypeAsync(dto);
        
        if (!response.IsSuccess) return Response<AssetTypeResponse>.Warning(null, response.Message, nameof(UpdateAssetTypeAsync));
        
        var result = response.Value.ToResponse();
        
        return Response<AssetTypeResponse>.Success(result, "", nameof(UpdateAssetTypeAsync));
    }

    /// <summary>
    /// The data layer's response is returned unchanged.
    /// </summary>
    public async Task<Response<bool>> DeleteAssetTypeAsync(int id)
    {
        var result = await _dataAccessServices.DeleteAssetTypeAsync(id);
        
        return result;
    }

    public async Task<Response<AssetTypeImportResult>> ImportAssetTypesAsync(Stream stream)
    {
        // One UniqueFields is shared by every row, so its seen sets accumulate and a value
        // repeated on a later row is reported as a duplicate.
        var uniqueFields = await LoadUniqueFields();
        var rows = new List<AssetTypeImportRowResult>();
        var result = ExcelHelper.Transform(stream, (row) =>
        {
            var request = row.ToRequest();
            var validationErrors = FindInvalidatedFields(request, uniqueFields);

            // Every row is recorded with its errors, valid or not, so the caller gets a per-row
            // report.
            rows.Add(request.ToImportResult(row.RowNumber(), validationErrors));

            // An invalid row yields a default DTO alongside its errors.
            if (validationErrors.Count > 0) return (default, validationErrors)!;

            var dto = request.ToCreateDto(false);

            return (dto, validationErrors);
        }, false);

        // An empty file counts as invalid. If there are three rows and one has an error, isValid
        // is false and nothing is imported.
        var isValid = rows.Count > 0 && rows.All(x => x.Errors.Count == 0);

        var typeResult = new AssetTypeImportResult()
        {
            IsValid = isValid,
            Rows = rows.OrderBy(x => x.RowNumber).ToList(),
        };
        
        // The import is all-or-nothing, and the validation check comes before the parse check, so
        // this warning still carries the row details.
        if (!isValid) return Response<AssetTypeImportResult>.Warning(typeResult, "There are validation errors in the data");
        
        if (result.Data == null) return Response<AssetTypeImportResult>.Error("Failed to parse the uploaded file");
        
        var response = await _dataAccessServices.ImportAssetTypesAsync(result.Data);
        
        if (!response.IsSuccess) return Response<AssetTypeImportResult>.Error("Failed to import vehicle groups");
        
        return Response<AssetTypeImportResult>.Success(typeResult);
    }

    public async Task<Response<byte[]>> ExportAssetTypesAsync()
    {
        var response = await _dataAccessServices.LoadAssetTypesAsync();
        
        if (!response.IsSuccess) return Response<byte[]>.Error(response.Message, nameof(ExportAssetTypesAsync));

        var data = response.Value.Items.Select(x => x.ToExportRow());
        // The exported stream is copied into a MemoryStream to get a byte array. Both streams are
        // disposed when the method returns, after ToArray has run.
        await using var stream = ExcelHelper.ExportStream(data);
        using var memoryStream = new MemoryStream();
        await stream.CopyToAsync(memoryStream);

        return Response<byte[]>.Success(memoryStream.ToArray());
    }

    #region PrivateMethods
    
    /// <summary>
    /// Gathers every message instead of stopping at the first. An empty Overall Quantity adds two
    /// errors, "cannot be empty" and "is not a valid integer", because both checks run.
    /// </summary>
    private IList<string> FindInvalidatedFields(AssetTypeRequest request, UniqueFields uniqueFields)
    {
        var errors = new List<string>();

        ValidateRequiredField("Class", request.Class, errors);
        ValidateRequiredField("Type", request.Type, errors);
        ValidateRequiredField("Overall Quantity", request.OverallQuantity, errors);
        ValidateIntegerField("Overall Quantity", request.OverallQuantity, errors, out _);

        // Built Year is optional and is only parsed when it has text.
        if (!string.IsNullOrWhiteSpace(request.BuiltYear))
            ValidateIntegerField("Built Year", request.BuiltYear, errors, out _);

        ValidateUniqueStringField("Short Name", request.ShortName, uniqueFields.SeenShortNames, uniqueFields.ExistingShortNames, errors);

        // Fleet IDs and the Min/Max Vehicle No pair are mutually exclusive. With Fleet IDs "A" and
        // Min Vehicle No "5", only the conflict error is added and the uniqueness of "A" is not
        // checked.
        if (!string.IsNullOrWhiteSpace(request.FleetIds))
        {
            if (!string.IsNullOrWhiteSpace(request.MinVehicleNo) || !string.IsNullOrWhiteSpace(request.MaxVehicleNo))
            {
                errors.Add("Fleet IDs cannot be provided together with Min Vehicle No or Max Vehicle No");
            }
            else
            {
                ValidateUniqueStringField("Fleet IDs", request.FleetIds, uniqueFields.SeenFleetIds, uniqueFields.ExistingFleetIds, errors);
            }
        }
        else if (string.IsNullOrWhiteSpace(request.MinVehicleNo) && string.IsNullOrWhiteSpace(request.MaxVehicleNo))
        {
            errors.Add("At least one of Fleet IDs or Min Vehicle No and Max Vehicle No must be provided");
        }
        else if (string.IsNullOrWhiteSpace(request.MinVehicleNo) || string.IsNullOrWhiteSpace(request.MaxVehicleNo))
        {
            errors.Add("Both Min Vehicle No and Max Vehicle No must be provided if Fleet IDs are not specified");
        }
        else
        {
            // Min and Max are each checked for integer form and uniqueness on their own.
            ValidateUniqueIntegerField("Min Vehicle No", request.MinVehicleNo, uniqueFields.SeenMinVehicleNo, uniqueFields.ExistingMinVehicleNo, errors);
            ValidateUniqueIntegerField("Max Vehicle No", request.MaxVehicleNo, uniqueFields.SeenMaxVehicleNo, uniqueFields.ExistingMaxVehicleNo, errors);
        }

        return errors;
    }

    /// <summary>
    /// If the load fails, the existing sets are empty, so only duplicates within the current batch
    /// are caught.
    /// </summary>
    private async Task<UniqueFields> LoadUniqueFields(int? id = null)
    {
        var existing = await _dataAccessServices.LoadAssetTypesAsync();

        var assetsTypes = !existing.IsSuccess
            ? new List<AssetTypeDto>()
            : (id is null
                ? existing.Value.Items
                : existing.Value.Items.Where(x => x.Id != id.Value).ToList());

        // Short names compare ignoring case, so "abc" and "ABC" collide.
        var existingShortNames = new HashSet<string>(assetsTypes.Select(x => x.ShortName), StringComparer.OrdinalIgnoreCase);
        var seenShortNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Fleet IDs are compared as whole strings, so "1,2" and "2,1" count as different values.
        var existingFleetIds = new HashSet<string>(assetsTypes.Select(x => x.FleetIds), StringComparer.OrdinalIgnoreCase);
        var seenFleetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Stored null vehicle numbers end up in these sets, but validated values are always parsed
        // integers, so those nulls never match.
        var existingMinVehicleNo = new HashSet<int?>(assetsTypes.Select(x => x.MinVehicleNo));
        var seenMinVehicleNo = new HashSet<int?>();

        var existingMaxVehicleNo = new HashSet<int?>(assetsTypes.Select(x => x.MaxVehicleNo));
        var seenMaxVehicleNo = new HashSet<int?>();

        return new UniqueFields(
            existingShortNames,
            seenShortNames,
            existingFleetIds,
            seenFleetIds,
            existingMinVehicleNo,
            seenMinVehicleNo,
            existingMaxVehicleNo,
            seenMaxVehicleNo
        );
    }

    /// <summary>
    /// The duplicate check comes before the existing check. If "X" is stored and appears on two
    /// rows, the first row adds it to seen and reports "already exists", and the second reports
    /// "Duplicate".
    /// </summary>
    private static void ValidateUniqueStringField(string fieldName, string? fieldValue, HashSet<string> seenValues, HashSet<string> existingValues, IList<string> errors)
    {
        if (!ValidateRequiredField(fieldName, fieldValue, errors)) return;

        if (!seenValues.Add(fieldValue!))
        {
            errors.Add($"Duplicate {fieldName} '{fieldValue}' in file");
        }
        else if (existingValues.Contains(fieldValue!))
        {
            errors.Add($"{fieldName} '{fieldValue}' already exists");
        }
    }

    private static void ValidateUniqueIntegerField(string fieldName, string? fieldValue, HashSet<int?> seenValues, HashSet<int?> existingValues, IList<string> errors)
    {
        // When parsing fails, its error is already recorded and the uniqueness checks are skipped.
        if (!ValidateIntegerField(fieldName, fieldValue, errors, out var value))
        {
            return;
        }

        if (!seenValues.Add(value))
        {
            errors.Add($"Duplicate {fieldName} '{fieldValue}'");
        }
        else if (existingValues.Contains(value))
        {
            errors.Add($"{fieldName} '{fieldValue}' already exists");
        }
    }

    /// <summary>
    /// Returns whether the value has text, so callers can skip checks that need a value.
    /// </summary>
    private static bool ValidateRequiredField(string fieldName, string? fieldValue, IList<string> errors)
    {
        if (!string.IsNullOrWhiteSpace(fieldValue))
            return true;

        errors.Add($"{fieldName} cannot be empty");
        return false;
    }

    /// <summary>
    /// Uses int.TryParse, so null, whitespace, "12.0" or out-of-range numbers fail and add an
    /// error. On failure parsedValue is 0.
    /// </summary>
    private static bool ValidateIntegerField(string fieldName, string? fieldValue, IList<string> errors, out int parsedValue)
    {
        parsedValue = default;
        
        if (int.TryParse(fieldValue, out parsedValue))
            return true;

        errors.Add($"{fieldName} '{fieldValue}' is not a valid integer");
        return false;
    }

    /// <summary>
    /// The Existing sets hold stored values. The Seen sets start empty and are filled by each
    /// validation that passes the required or integer check.
    /// </summary>
    private record UniqueFields(
        HashSet<string> ExistingShortNames,
        HashSet<string> SeenShortNames,
        HashSet<string> ExistingFleetIds,
        HashSet<string> SeenFleetIds,
        HashSet<int?> ExistingMinVehicleNo,
        HashSet<int?> SeenMinVehicleNo,
        HashSet<int?> ExistingMaxVehicleNo,
        HashSet<int?> SeenMaxVehicleNo
    );
    #endregion
}
