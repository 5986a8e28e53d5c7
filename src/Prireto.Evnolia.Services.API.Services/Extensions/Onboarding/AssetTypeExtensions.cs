/*
 * Maps asset type data between its forms: filter and API requests become the data-layer filter and
 * AssetTypeDto, dtos become responses and export rows, and spreadsheet rows become requests and
 * then import row results. Requests carry BuiltYear, OverallQuantity and the vehicle number bounds
 * as strings. These are converted to integers on the way into a dto and turned back into text for
 * responses and exports. An import sends a row through ToRequest and then ToImportResult, with the
 * caller's errors for that row attached. Create and update mappings differ only in the Id and the
 * optional SetKindUtc step.
 */
using ClosedXML.Excel;
using Prireto.Common.Core.Extensions;
using Prireto.Common.Core.Utils;
using Prireto.Onboarding.DataAccess.Domain;
using Prireto.Evnolia.Services.API.Domain.Onboarding.AssetType;

namespace Prireto.Evnolia.Services.API.Services.Extensions.Onboarding;

public static class AssetTypeExtensions
{
    /// <summary>
    /// Passes the five criteria positionally, so the argument order must follow AssetTypeFilter's
    /// constructor: name, concession, class, type, vehicle number.
    /// </summary>
    public static AssetTypeFilter ToFilter(this AssetTypeFilterRequest filterRequest)
    {
        return new AssetTypeFilter(filterRequest.Name, filterRequest.Concession, filterRequest.Class,
            filterRequest.Type, filterRequest.VehicleNumber);
    }
    
    /// <summary>
    /// Builds a dto with no Id for insertion. Text fields are copied unchanged, BuiltYear,
    /// MinVehicleNo and MaxVehicleNo go through ToNullableInteger, and OverallQuantity goes through
    /// ToInteger with 0 as its argument.
    /// </summary>
    public static AssetTypeDto ToCreateDto(this AssetTypeRequest request, bool setKindUtc)
    {
        var dto = new AssetTypeDto
        {
            Class = request.Class,
            Type = request.Type,
            Brand = request.Brand,
            BrandType = request.BrandType,
            ServiceType1 = request.ServiceType1,
            ServiceType2 = request.ServiceType2,
            Concession = request.Concession,
            BuiltYear = request.BuiltYear.ToNullableInteger(),
            FleetIds = request.FleetIds,
            ShortName = request.ShortName,
            OverallQuantity = request.OverallQuantity.ToInteger(0),
            ProjectNo = request.ProjectNo,
            MinVehicleNo = request.MinVehicleNo.ToNullableInteger(),
            MaxVehicleNo = request.MaxVehicleNo.ToNullableInteger()
        };

        // SetKindUtc runs only when the caller passes true; ToUpdateDto has no such step, so
        // update dtos are never adjusted here.
        if (setKindUtc)
        {
            dto.SetKindUtc();
        }
        return dto;
    }

    /// <summary>
    /// Takes the Id from the id argument rather than from the request body and otherwise converts
    /// fields exactly as ToCreateDto does; keep both field lists in step when a field is added.
    /// </summary>
    public static AssetTypeDto ToUpdateDto(this AssetTypeRequest request, int id)
    {
        var dto = new AssetTypeDto
        {
            Id = id,
            Type = request.Type,
            Class = request.Class,
            Brand = request.Brand,
            BrandType = request.BrandType,
            ServiceType1 = request.ServiceType1,
            ServiceType2 = request.ServiceType2,
            Concession = request.Concession,
            BuiltYear = request.BuiltYear.ToNullableInteger(),
            FleetIds = request.FleetIds,
            ShortName = request.ShortName,
            OverallQuantity = request.OverallQuantity.ToInteger(0),
            ProjectNo = request.ProjectNo,
            MinVehicleNo = request.MinVehicleNo.ToNullableInteger(),
            MaxVehicleNo = request.MaxVehicleNo.ToNullableInteger()
        };
        return dto;
    }

    /// <summary>
    /// Converts numbers back to strings for the API. The nullable ones use ?. so a missing
    /// BuiltYear or vehicle number stays null instead of becoming text, while OverallQuantity is
    /// always rendered. Arguments are positional and follow AssetTypeResponse's constructor order.
    /// </summary>
    public static AssetTypeResponse ToResponse(this AssetTypeDto dto)
    {
        return new AssetTypeResponse
        (
            dto.Id,
            dto.Class,
            dto.Type,
            dto.Brand,
            dto.BrandType,
            dto.ServiceType1,
            dto.ServiceType2,
            dto.Concession,
            dto.BuiltYear?.ToString(),
            dto.FleetIds,
            dto.ShortName,
            dto.OverallQuantity.ToString(),
            dto.ProjectNo,
            dto.MinVehicleNo?.ToString(),
            dto.MaxVehicleNo?.ToString()
        );
    }

    /// <summary>
    /// Flattens a dto into an export row of strings: Id and OverallQuantity become text, and the
    /// vehicle number bounds stay null when absent.
    /// </summary>
    public static AssetTypeExportResult ToExportRow(this AssetTypeDto assetType)
    {
        var export = new AssetTypeExportResult
        {
            Id = assetType.Id.ToString(),
            Class = assetType.Class,
            Type = assetType.Type,
            Brand = assetType.Brand,
            BrandType = assetType.BrandType,
            ServiceType1 = assetType.ServiceType1,
            ServiceType2 = assetType.ServiceType2,
            Concession = assetType.Concession,
            BuiltYear = assetType.BuiltYear.ToString(),
            FleetIds = assetType.FleetIds,
            ShortName = assetType.ShortName,
            OverallQuantity = assetType.OverallQuantity.ToString(),
            ProjectNo = assetType.ProjectNo,
            MinVehicleNo = assetType.MinVehicleNo?.ToString(),
            MaxVehicleNo = assetType.MaxVehicleNo?.ToString()
        };

        return export;
    }

    /// <summary>
    /// Reads one spreadsheet row by header key through ExcelHelper.GetColumnName and builds a
    /// request of raw strings, with no validation or conversion; the order of the reads has no
    /// effect.
    /// </summary>
    public static AssetTypeRequest ToRequest(this IXLRow row)
    {
        string shortName = ExcelHelper.GetColumnName(row, "ShortName");
        string fleetIds = ExcelHelper.GetColumnName(row, "FleetIds");
        string minVehicleNo = ExcelHelper.GetColumnName(row, "MinVehicleNo");
        string maxVehicleNo = ExcelHelper.GetColumnName(row, "MaxVehicleNo");

        string assetClass = ExcelHelper.GetColumnName(row, "Class");
        string type = ExcelHelper.GetColumnName(row, "Type");
        string brand = ExcelHelper.GetColumnName(row, "Brand");
        string brandType = ExcelHelper.GetColumnName(row, "BrandType");
        string serviceType1 = ExcelHelper.GetColumnName(row, "ServiceType1");
        string serviceType2 = ExcelHelper.GetColumnName(row, "ServiceType2");
        string concession = ExcelHelper.GetColumnName(row, "Concession");
        string builtYear = ExcelHelper.GetColumnName(row, "BuiltYear");
        string overallQuantity = ExcelHelper.GetColumnName(row, "OverallQuantity");
        string projectNo = ExcelHelper.GetColumnName(row, "ProjectNo");

        // The constructor is positional, so each variable must sit at its parameter's place:
        // assetClass goes first and shortName tenth, which is not the order in which the values
        // were read.
        var mappedAssetType = new AssetTypeRequest(assetClass, type, brand, brandType, serviceType1, serviceType2,
            concession, builtYear, fleetIds, shortName, overallQuantity, projectNo, minVehicleNo, maxVehicleNo);

        return mappedAssetType;
    }
    
    /// <summary>
    /// Pairs a parsed request with its sheet row number and that row's validation errors. Optional
    /// numbers are converted only when present, so a null BuiltYear, MinVehicleNo or MaxVehicleNo
    /// stays null, while OverallQuantity always goes through ToInteger(0).
    /// </summary>
    public static AssetTypeImportRowResult ToImportResult(this AssetTypeRequest request, int rowNumber, IList<string> errors)
    {
        var rowResult = new AssetTypeImportRowResult
        {
            RowNumber = rowNumber,
            Class = request.Class,
            Type = request.Type,
            Brand = request.Brand,
            BrandType = request.BrandType,
            ServiceType1 = request.ServiceType1,
            ServiceType2 = request.ServiceType2,
            Concession = request.Concession,
            BuiltYear = request.BuiltYear is not null ? request.BuiltYear.ToInteger(0) : null,
            FleetIds = request.FleetIds,
            ShortName = request.ShortName,
            OverallQuantity = request.OverallQuantity.ToInteger(0),
            ProjectNo = request.ProjectNo,
            MinVehicleNo = request.MinVehicleNo is not null ? request.MinVehicleNo.ToInteger(0) : null,
            MaxVehicleNo = request.MaxVehicleNo is not null ? request.MaxVehicleNo.ToInteger(0) : null,
            Errors = errors
        };

        return rowResult;
    }
}
