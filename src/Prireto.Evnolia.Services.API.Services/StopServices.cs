/*
 * Reads, replaces and bulk-edits the media properties linked to transit stops, which are stored as
 * media-object mappings with entity type "Stop". Single-stop edits go through ValidateModel and
 * then the mapping service's UpdateAsync. The wheelchair sync reuses that same read-then-replace
 * path for each matching bus stop in a JSON element list. Bulk edits are a round trip:
 * ExportStopPropertiesAsync writes a protected workbook of stops and their property IDs, and
 * BulkUploadPropertiesAsync checks, saves, parses and validates an uploaded copy, logs the outcome
 * as an activity log entry, and applies it only when every row is valid. Stops come from the VDV
 * or the GTFS service, depending on a configuration flag read once in the constructor.
 */
using ClosedXML.Excel;
using Prireto.Common.Core;
using Prireto.Common.Core.Utils;
using Prireto.Common.Localization.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.Domain.API;
using Prireto.Integration.GTFS.Entities.Enumerations;
using Prireto.Integration.VDV.Services.API.Interfaces;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Domain.Portal;
using Prireto.Evnolia.Domain.Public;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Prireto.Evnolia.Services.API.Services
{
    /// <summary>
    /// GetStopsAsync, the two property getters, ReplacePropertiesAsync and
    /// BulkUploadPropertiesAsync catch exceptions and turn them into error responses carrying the
    /// message. ValidateModel, the wheelchair sync and the export methods let exceptions propagate
    /// to the caller.
    /// </summary>
    public class StopServices : IStopServices
    {
        private readonly IMediaObjectMappingServices _mediaObjectMappingServices;
        private readonly IMediaPropertyServices _mediaPropertyServices;
        private readonly IGtfsApiServices _gtfsApiServices;
        private readonly IEvnoliaPortalDataServices _evnoliaPortalDataServices;
        private readonly IGtfsDataReadServices _gtfsDataReadServices;
        private readonly ILexiconMapProvider _lexiconMapProvider;
        private readonly ILocalizationService _localizationService;
        private readonly IVdvApiServices _vdvApiServices;
        private readonly ILogger<GtfsApiServices> _logger;

        /// <summary>
        /// Chooses the stop source in LoadStopsAsync. It is true only when the setting parses as
        /// boolean true, so a missing or unparsable value falls back to GTFS stops.
        /// </summary>
        private readonly bool _hasVdvInfo;
        /// <summary>
        /// Name of the worksheet that the export creates (as the DataTable name) and that uploads
        /// must contain and are read from. Changing it makes workbooks exported earlier fail the
        /// sheet check on upload.
        /// </summary>
        public string MTStopPropertiesSheet = "MT Stop Properties";

        /// <summary>
        /// The VDV service is optional, but LoadStopsAsync calls it whenever HasVdvInfo is true, so
        /// a true setting requires this service to be supplied.
        /// </summary>
        public StopServices(IMediaObjectMappingServices mediaObjectMappingServices,
                                 IMediaPropertyServices mediaPropertyServices,
                                 IGtfsApiServices gtfsApiServices,
                                 IEvnoliaPortalDataServices evnoliaPortalDataServices,
                                 IGtfsDataReadServices gtfsDataReadServices,
                                 ILexiconMapProvider lexiconMapProvider,
                                 ILocalizationService localizationService,
                                 IConfiguration configuration,
                                 ILoggerFactory loggerFactory,
                                 IVdvApiServices vdvApiServices = null)
        {
            _mediaObjectMappingServices = mediaObjectMappingServices;
            _mediaPropertyServices = mediaPropertyServices;
            _gtfsApiServices = gtfsApiServices;
            _evnoliaPortalDataServices = evnoliaPortalDataServices;
            _gtfsDataReadServices = gtfsDataReadServices;
            _lexiconMapProvider = lexiconMapProvider;
            _localizationService = localizationService;
            _vdvApiServices = vdvApiServices;
            _logger = loggerFactory.CreateLogger<GtfsApiServices>();
            _hasVdvInfo = bool.TryParse(configuration["OperatorInfoSettings:HasVdvInfo"], out bool hasVdvInfo) && hasVdvInfo;

        }
        public async Task<Response<List<Prireto.Integration.GTFS.Domain.API.Stop>>> GetStopsAsync(StopType type)
        {
            try
            {
                var stops = await _gtfsDataReadServices.LoadStopByTypeAsync(_lexiconMapProvider.Rules, type);

                return Response<List<Prireto.Integration.GTFS.Domain.API.Stop>>.Success(stops);
            }
            catch(Exception ex)
            {
                return Response<List<Integration.GTFS.Domain.API.Stop>>.Error(ex.Message);
            }
        }

        public async Task<Response<List<StopPropertyDto>>> GetPropertiesByStopIdAsync(string stopId)
        {
            try
            {
                // Mappings are looked up by stop id and the fixed entity type "Stop", the same
                // type ReplacePropertiesAsync writes.
                var mediaObjectMappingResponse = await _mediaObjectMappingServices.GetByEntityId(stopId, "Stop");
                if (mediaObjectMappingResponse.IsSuccess)
                {
                    // A null visibility becomes false and a null sequence becomes 0, so
                    // unsequenced mappings sort first. For example, sequences null, 2, 1 come out
                    // as 0, 1, 2. OrderBy is stable, so ties keep the service's order.
                    var stopProperties = mediaObjectMappingResponse.Value.Select(x => new StopPropertyDto
                    {
                        Id = x.Id,
                        StopId = x.EntityId,
                        PropertyId = x.MediaPropertyId,
                        PropertyType = x.MediaPropertyType,
                        PropertyName = x.MediaPropertyName,
                        PropertyDescription = x.MediaPropertyDescription,
                        IconUrl = x.IconUrl,
                        IconThumbnailUrl = x.IconThumbnailUrl,
                        ImageUrl = x.ImageUrl,
                        ImageThumbnailUrl = x.ImageThumbnailUrl,
                        Longitude = x.Longitude,
                        Latitude = x.Latitude,
                        IsVisible = x.IsVisible.GetValueOrDefault(),
                        Sequence = x.Sequence.GetValueOrDefault(),
                    })
                    .ToList()
                    .OrderBy(x => x.Sequence);

                    return Response<List<StopPropertyDto>>.Success(stopProperties.ToList());
                }

                // A failed lookup passes the mapping service's message through unchanged.
                return Response<List<StopPropertyDto>>.Error(mediaObjectMappingResponse.Message);
            }
            catch (Exception ex)
            {
                return Response<List<StopPropertyDto>>.Error(ex.Message);
            }
        }

        public async Task<Response<List<StopPropertyDto>>> GetAllPropertiesAsync()
        {
            try
            {
                var mediaObjectMappingResponse = await _mediaObjectMappingServices.GetAllAsync("Stop");
                if (mediaObjectMappingResponse.IsSuccess)
                {
                    // This uses the same projection and ordering as GetPropertiesByStopIdAsync,
                    // but across every stop's mappings. Sorting by sequence alone interleaves
                    // stops: stop A seq 0, stop B seq 0, stop A seq 1.
                    var stopProperties = mediaObjectMappingResponse.Value.Select(x => new StopPropertyDto
                    {
                        Id = x.Id,
                        StopId = x.EntityId,
                        PropertyId = x.MediaPropertyId,
                        PropertyType = x.MediaPropertyType,
                        PropertyName = x.MediaPropertyName,
                        PropertyDescription = x.MediaPropertyDescription,
                        IconUrl = x.IconUrl,
                        IconThumbnailUrl = x.IconThumbnailUrl,
                        ImageUrl = x.ImageUrl,
                        ImageThumbnailUrl = x.ImageThumbnailUrl,
                        Longitude = x.Longitude,
                        Latitude = x.Latitude,
                        IsVisible = x.IsVisible.GetValueOrDefault(),
                        Sequence = x.Sequence.GetValueOrDefault(),
                    })
                    .ToList()
                    .OrderBy(x => x.Sequence);

                    return Response<List<StopPropertyDto>>.Success(stopProperties.ToList());
                }

                return Response<List<StopPropertyDto>>.Error(mediaObjectMappingResponse.Message);
            }
            catch (Exception ex)
            {
                return Response<List<StopPropertyDto>>.Error(ex.Message);
            }
        }

        public async Task<Response<bool>> ReplacePropertiesAsync(string stopId, [FromBody] List<StopUpdateRequest> model)
        {
            try
            {
                // Every requested property must exist and be active before anything is written.
                // The first failing one aborts the whole replace with its message.
                var validate = await ValidateModel(model);
                if (!validate.IsSuccess)
                {
                    return Response<bool>.Error(validate.Message);
                }

                // Each request entry becomes a Stop mapping for the given stop id, with sequence
                // and visibility copied exactly as sent.
                var mediaObjectMappings = model.Select(x => new MediaObjectMappingDto
                {
                    EntityType = "Stop",
                    EntityId = stopId,
                    MediaPropertyId = x.MediaPropertyId,
                    Sequence = x.Sequence,
                    IsVisible = x.IsVisible
                }).ToList();

                var result = await _mediaObjectMappingServices.UpdateAsync(stopId, mediaObjectMappings);
                if (result.IsSuccess)
                {
                    return Response<bool>.Success(result.Value);
                }

                return Response<bool>.Error(result.Message);
            }
            catch (Exception ex)
            {
                return Response<bool>.Error(ex.Message);
            }
        }



        /// <summary>
        /// Reads an "elements" array whose entries carry OpenStreetMap-style tags (ref, wheelchair,
        /// highway). For each accessible bus stop it adds the given property to that stop's
        /// mappings. It returns one row per stop actually updated; stops that already have the
        /// property are not reported.
        /// </summary>
        public async Task<List<Dictionary<string, string>>> SyncStopWheelchairAsync(Stream jsonStream, string propertyId)
        {
            // Malformed JSON makes Parse throw, and nothing here catches it, so the caller
            // receives the exception.
            using var doc = JsonDocument.Parse(jsonStream);

            if (!doc.RootElement.TryGetProperty("elements", out var elements))
            {
                return new List<Dictionary<string, string>>(); // no elements found
            }

            var result = new List<Dictionary<string, string>>();

            // EnumerateArray throws if "elements" is present but is not an array.
            foreach (var element in elements.EnumerateArray())
            {
                // Try to get tags object, fallback to root if not found
                var tags = element.TryGetProperty("tags", out var tagsElement)
                           ? tagsElement
                           : element;

                // An element needs all three tags; elements missing any of them are skipped
                // silently.
                if (tags.TryGetProperty("ref", out var refElement) &&
                    tags.TryGetProperty("wheelchair", out var wcElement) &&
                    tags.TryGetProperty("highway", out var highwayElement))
                {
                    // The value is lower-cased, so "Yes" passes as "yes". Values like "no" or a
                    // non-string value fall through to the skip below.
                    var wheelchair = wcElement.GetString()?.ToLowerInvariant();

                    if (wheelchair != "yes" && wheelchair != "limited")
                    {
                        continue; // skip bad wheelchair ones
                    }

                    // Only bus_stop elements are processed; a platform tagged wheelchair=yes, for
                    // example, is ignored.
                    if (highwayElement.GetString().ToLowerInvariant() == "bus_stop") {
                        // The ref tag serves as the stop id for both the mapping lookup and the
                        // replace.
                        var row = new Dictionary<string, string>
                        {
                            ["ref"] = refElement.GetString() ?? string.Empty,
                            ["wheelchair"] = wheelchair
                        };

                        // add media object
                        var mediaObjectMappingResponse = await GetPropertiesByStopIdAsync(row["ref"]);

                        // If the lookup fails, the element is skipped without a row, so the result
                        // lists only stops that were really changed.
                        if (mediaObjectMappingResponse.IsSuccess) {
                            // Existing mappings are rebuilt as update requests so the replace
                            // keeps them alongside the new property.
                            var stopUpdateRequestList = mediaObjectMappingResponse.Value.Select(x => new StopUpdateRequest
                            {
                                MediaPropertyId = x.PropertyId,
                                IsVisible = x.IsVisible,
                                Sequence = x.Sequence
                            }).ToList();    

                            // Stops that already carry the property are left alone. A second run
                            // over the same data therefore reports nothing for stops updated by
                            // the first.
                            if (!stopUpdateRequestList.Any(x => x.MediaPropertyId.ToString() == propertyId)) {
                                // The new property is appended as visible, with a sequence equal
                                // to the existing count. After three mappings numbered 0 to 2 it
                                // gets 3 and sorts last. Convert.ToInt64 throws if propertyId is
                                // not numeric.
                                stopUpdateRequestList.Add(new StopUpdateRequest
                                {
                                    MediaPropertyId = Convert.ToInt64(propertyId),
                                    IsVisible = true,
                                    Sequence = stopUpdateRequestList.Count()
                                });

                                // Routing through ReplacePropertiesAsync validates that the
                                // property exists and is active. A failed validation or update
                                // leaves the stop out of the result.
                                var replaceResult = await ReplacePropertiesAsync(row["ref"], stopUpdateRequestList);
                                if (replaceResult.IsSuccess)
                                {
                                    result.Add(row);
                                } 
                            }
                        }
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Checks entries one at a time, with one service call each, and stops at the first missing
        /// or inactive property. Null entries are skipped, and an empty list succeeds.
        /// </summary>
        public async Task<Response<bool>> ValidateModel(List<StopUpdateRequest> models, string lang = "en")
        {
            foreach (var model in models)
            {
                if (model != null)
                {
                    var resultMediaProperty = await _mediaPropertyServices.GetByIdAsync(model.MediaPropertyId);
                    if (!resultMediaProperty.IsSuccess)
                    {
                        return Response<bool>.Error(resultMediaProperty.Message);
                    }
                    else
                    {
                        if (!resultMediaProperty.Value.IsActive)
                        {
                            // The message is prefixed with the property id. If translation returns
                            // null, the English fallback text is used.
                            return Response<bool>.Error($"{model.MediaPropertyId} {_localizationService.Translate("asset_property_id_not_active", lang) ?? "Asset Property ID is not active"}");
                        }
                    }
                }
            }

            return Response<bool>.Success(true);
        }

        /// <summary>
        /// The cheap checks (empty file, extension, sheet name) run on the form file before it is
        /// copied to disk. Once written, the temp file is deleted in the inner finally on every
        /// path, including exceptions.
        /// </summary>
        public async Task<Response<BulkUploadValidationResult>> BulkUploadPropertiesAsync(IFormFile file, string lang = "en")
        {
            var totalSw = Stopwatch.StartNew();
            try
            {
                if (file == null || file.Length == 0)
                {
                    return Response<BulkUploadValidationResult>.Error(_localizationService.Translate("file_is_empty_or_invalid", lang) ?? "File is empty or invalid");
                }

                // The extension is lower-cased so that ".XLSX" also passes the exact-match check.
                var extension = Path.GetExtension(file.FileName).ToLowerInvariant();

                if (!IsValidExcelExtension(extension))
                {
                    return Response<BulkUploadValidationResult>.Error($"{extension} {_localizationService.Translate("invalid_file_format_supported_xlsx", lang) ?? "Is invalid file format. Supported formats: .xlsx"}");
                }

                // Opens the upload once just to look for the sheet. A file that is not a readable
                // workbook makes the ClosedXML constructor throw, which lands in the outer catch.
                if (!IsValidSheetName(file, MTStopPropertiesSheet, out var sheetError, lang))
                {
                    return Response<BulkUploadValidationResult>.Error(sheetError);
                }

                var tempFilePath = await SaveUploadedFileAsync(file, extension);

                try
                {
                    var validationResult = await ProcessExcelFileAsync(tempFilePath, lang);

                    // The activity log is written before the validity check, so invalid uploads
                    // are recorded too. DownloadLastUploadAsync depends on this to show the last
                    // upload's errors.
                    await LogBulkUploadActivityAsync(validationResult);

                    // A single invalid row blocks the whole upload. The result with per-row errors
                    // is returned as a warning, and no mappings are written.
                    if (!validationResult.IsValid)
                    {
                        return Response<BulkUploadValidationResult>.Warning(
                            validationResult,
                            _localizationService.Translate("validation_errors_in_data", lang) ?? "There are validation errors in the data"
                        );
                    }

                    // All validated rows go to the mapping service in one call, including rows
                    // with an empty PropertyIDs list. The export instructions tell users that an
                    // empty list clears a stop's properties.
                    var updateResult = await _mediaObjectMappingServices.ProcessAndUpdateStopsWithTransaction(validationResult.Data);

                    var failedUpdates = updateResult.Value.Where(x => !x.IsSuccess).ToList();                    
                    if (!updateResult.IsSuccess)
                    {
                        return Response<BulkUploadValidationResult>.Error(
                            _localizationService.Translate("failed_to_update_stops_mapping", lang) ?? "Failed to update stops mapping"
                        );
                    }

                    _logger.LogInformation($"Bulk upload completed successfully. Processed {validationResult.Data.Count} stops");

                    return Response<BulkUploadValidationResult>.Success(validationResult);
                }
                finally
                {
                    CleanupTempFile(tempFilePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Unexpected error during bulk upload: {ex.Message}");
                // The same translation key as the update failure is used, with a generic English
                // fallback, and the exception message is appended.
                return Response<BulkUploadValidationResult>.Error((_localizationService.Translate("failed_to_update_stops_mapping", lang) ?? "An unexpected error occurred") + " : " + ex.Message);
            }
            finally
            {
                // Total time is logged on every path, including the early validation returns.
                totalSw.Stop();
                _logger.LogInformation($"Total Bulk Upload Time: {totalSw.ElapsedMilliseconds} ms ===");
            }
        }

        /// <summary>
        /// Only .xlsx is accepted, and the comparison is exact, so the caller must lower-case the
        /// extension first.
        /// </summary>
        private static bool IsValidExcelExtension(string extension)
        {
            var validExtensions = new[] { ".xlsx" };
            return validExtensions.Contains(extension);
        }
        /// <summary>
        /// Sheet names match case-insensitively, so "mt stop properties" passes. On failure, the
        /// message lists every sheet in the workbook. The stream is disposed here; saving opens the
        /// form file again.
        /// </summary>
        private bool IsValidSheetName(IFormFile file, string expectedSheetName, out string errorMessage, string lang = "en")
        {
            errorMessage = "";

            using var stream = file.OpenReadStream();
            using var workbook = new XLWorkbook(stream);

            var sheetNameExists = workbook.Worksheets.Any(ws =>
                ws.Name.Equals(expectedSheetName, StringComparison.OrdinalIgnoreCase));

            if (!sheetNameExists)
            {
                var availableSheets = string.Join(", ", workbook.Worksheets.Select(ws => ws.Name));
                errorMessage = $"{_localizationService.Translate("worksheet", lang) ?? "Worksheet"} '{expectedSheetName}' {_localizationService.Translate("not_found", lang) ?? "not found"}. {_localizationService.Translate("available_sheets", lang) ?? "Available sheets"}: {availableSheets}";
                return false;
            }

            return true;
        }
        private async Task<string> SaveUploadedFileAsync(IFormFile file, string extension)
        {
            // A fresh GUID file name in the system temp folder keeps concurrent uploads from
            // overwriting each other. FileShare.None blocks other access while the copy runs.
            var tempFilePath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}{extension}");

            using (var stream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await file.CopyToAsync(stream);
            }

            return tempFilePath;
        }
        private async Task<BulkUploadValidationResult> ProcessExcelFileAsync(string filePath, string lang = "en")
        {
            // step 1: load excel
            var swLoad = Stopwatch.StartNew();
            // ValidateExcelData reads the StopID, PropertyIDs and __ExcelRowNumber columns of the
            // returned table by name.
            var dataTable = ExcelHelper.ReadWorksheetFromFile(filePath, MTStopPropertiesSheet, 1, true);
            swLoad.Stop();
            _logger.LogInformation($"Excel read time: {swLoad.ElapsedMilliseconds} ms");

            // step 2: validate excel
            var swValidate = Stopwatch.StartNew();
            var bulkUploadValidationResult = await ValidateExcelData(dataTable, lang);
            swValidate.Stop();
            _logger.LogInformation($"Validation time: {swValidate.ElapsedMilliseconds} ms");
            return bulkUploadValidationResult;
        }
        private async Task LogBulkUploadActivityAsync(BulkUploadValidationResult validationResult)
        {
            // The full validation result, including per-row ids and errors, is serialized into
            // Properties. It uses the subject type that ExportStopPropertiesAsync later looks up
            // as the last upload.
            var activityLog = new ActivityLog
            {
                LogName = "stopproperties.upload",
                Description = $"Stop Properties Bulk Upload {DateTime.UtcNow}",
                SubjectType = "STOP_PROPERTIES_BULK_UPLOAD",
                CreatedAt = DateTime.UtcNow,
                Properties = JsonDocument.Parse(MTJsonConvert.SerializeJsonObject(new
                {
                    IsValid = validationResult.IsValid,
                    Data = validationResult.Data,
                }, true, "")),
            };

            await _evnoliaPortalDataServices.AddActivityLogAsync(activityLog);
        }
        private void CleanupTempFile(string filePath)
        {
            try
            {
                // Delete failures are only logged, so a leftover temp file never replaces the
                // upload's own result or error.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    _logger.LogInformation($"Temp file deleted: {filePath}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogInformation($"Warning: Failed to delete temp file '{filePath}': {ex.Message}");
            }
        }

        /// <summary>
        /// Runs in two passes. The first turns each sheet row into a record with a trimmed stop id,
        /// de-duplicated property ids and an error list. The second adds cross-row and lookup
        /// errors once every row is known. Stops and media properties are loaded once up front, not
        /// per row.
        /// </summary>
        private async Task<BulkUploadValidationResult> ValidateExcelData(DataTable dataTable, string lang = "en")
        {
            var result = new BulkUploadValidationResult { IsValid = true };
            var stopDataList = new List<BulkUploadStopExcelData>();

            var stopIdCounts = new Dictionary<string, int>();
            var rowNumber = 0;
            var isValid = true;

            var allStopsData = await LoadStopsAsync();
            var allPropertyIdsData = await _mediaPropertyServices.GetAllAsync();

            foreach (DataRow row in dataTable.Rows)
            {
                var stopId = row["StopID"]?.ToString()?.Trim();
                var propertyIds = row["PropertyIDs"]?.ToString()?.Trim();
                // The stored number is the spreadsheet's own row number, not the DataTable index,
                // so errors point at the row the user sees.
                rowNumber = Convert.ToInt32(row["__ExcelRowNumber"]);

                var errors = new List<string>();

                // An empty stop id is reported, but the row is kept and still goes through the
                // second pass.
                if (string.IsNullOrWhiteSpace(stopId))
                {
                    errors.Add(_localizationService.Translate("stop_id_cannot_be_empty", lang) ?? "StopID cannot be empty");
                    isValid = false;
                }

                if (stopIdCounts.ContainsKey(stopId))
                {
                    stopIdCounts[stopId]++;
                }
                else
                {
                    stopIdCounts[stopId] = 1;
                }

                // Splits on commas, trims, and drops blanks. For example, " 3, ,5,3 " gives 3,5,3,
                // and the Distinct below turns it into 3,5. An empty cell gives an empty list.
                var propertyIdList = propertyIds.Split(',')
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToList();

                stopDataList.Add(new BulkUploadStopExcelData
                {
                    RowNumber = rowNumber,
                    StopId = stopId,
                    PropertyIds = propertyIdList.Distinct().ToList(),
                    Error = errors
                });
            }

            foreach (var item in stopDataList)
            {
                // Every row sharing a non-empty stop id gets the duplicate error, not only the
                // later ones; two rows for stop 12 both get it. The scan re-walks all rows for
                // each row.
                if (stopDataList.Where(x => x.StopId == item.StopId && !string.IsNullOrEmpty(x.StopId)).Count() > 1)
                {
                    item.Error.Add((_localizationService.Translate("duplicate_stop_id", lang) ?? "Duplicate stopID") + $" '{item.StopId}'");
                    isValid = false;
                }

                // Stop ids are compared exactly, case included, against the loaded stops.
                var stopExists = allStopsData.Any(s => s.StopId == item.StopId);
                if (!stopExists)
                {
                    item.Error.Add($"'{item.StopId}' " + (_localizationService.Translate("stop_id_not_exists", lang) ?? "StopID does not exist"));
                    isValid = false;
                }

                foreach (var propertyId in item.PropertyIds)
                {
                    // Ids are compared as text against each stored id's ToString, so "5" matches
                    // id 5 but "05" does not.
                    if (!allPropertyIdsData.Value.Where(x => x.Id.ToString() == propertyId).Any())
                    {
                        item.Error.Add($"'{propertyId}' " + (_localizationService.Translate("property_not_exists", lang) ?? "Property does not exist"));
                        isValid = false;
                    }
                }
            }

            // Rows are sorted by stop id as plain strings, so "10" comes before "9".
            result.IsValid = isValid;
            result.Data = stopDataList.OrderBy(x => x.StopId).ToList();

            return result;
        }

        public async Task<byte[]> DownloadLastUploadAsync(string lang = "en") {

            // Produces the same workbook as the export, but each stop row is overlaid with the
            // last upload's property ids and errors.
            var bytes = await ExportStopPropertiesAsync(true, lang);

            return bytes;
        }

        public async Task<byte[]> ExportStopPropertiesAsync(bool addLastResult = false, string lang = "en")
        {

            // The stop, property and mapping loads start without being awaited, so they overlap
            // with the last-log read below before WhenAll joins them.
            var stopsTask = LoadStopsAsync();
            var mediaPropertiesTask = _mediaPropertyServices.GetAllAsync();
            var objectMappingTask = _mediaObjectMappingServices.GetAllAsync("Stop");
            var lastResultLog = new ActivityLog();
            BulkUploadValidationResult lastResult = new BulkUploadValidationResult();
            if (addLastResult)
            {
                // Takes the newest log of the upload subject type and deserializes its Properties
                // back into a validation result.
                lastResultLog = await _evnoliaPortalDataServices.GetLastLogByTypeAsync("STOP_PROPERTIES_BULK_UPLOAD");
                lastResult = MTJsonConvert.DeserializeObject<BulkUploadValidationResult>(lastResultLog.Properties.RootElement.GetRawText(), "");
            }
           
            await Task.WhenAll(stopsTask, mediaPropertiesTask, objectMappingTask);

            var stops = await stopsTask;
            var mediaProperties = await mediaPropertiesTask;
            var objectMappings = await objectMappingTask;

            // Groups mappings per stop into a comma-joined id list, in the format the upload
            // parses. For example, mappings 4 and 9 for stop 12 give "4,9", so the sheet can be
            // edited and re-uploaded.
            var stopProperties = objectMappings.Value.Where(x => x.EntityType.Equals("stop", StringComparison.OrdinalIgnoreCase))
                .GroupBy(x => x.EntityId)
                .ToDictionary(g => g.Key, g => string.Join(",", g.Select(x => x.MediaPropertyId)));

            // This ordering is redone in BuildStopPropertiesTable, which puts numeric ids first.
            var stopData = stops.OrderBy(x => x.StopId).ToList();
            var propertyData = mediaProperties.Value.Select(x => new BulkUploadAssetProperties
            {
                Id = x.Id,
                Category = x.Category,
                Name = x.Name,
            }).OrderBy(x => x.Id).ToList();

            var dtStops = BuildStopPropertiesTable(stopData, stopProperties, lastResult, lang);
            var dtProperties = BuildAssetPropertiesTable(propertyData);

            using (var wb = new XLWorkbook())
            {
                // Each DataTable becomes a sheet named after its TableName, which gives the stops
                // sheet the name that uploads require.
                var wsStops = wb.Worksheets.Add(dtStops);
                var wsProperties = wb.Worksheets.Add(dtProperties);

                // Adjust column widths
                wsStops.Columns().AdjustToContents();

                // Unlock the editable columns
                wsStops.Columns("C:Z").Style.Protection.SetLocked(false);

                // Get used range in MT Stop Properties worksheet
                var range = wsStops.RangeUsed();
                // Locking and styling are skipped when RangeUsed finds nothing.
                if (range != null)
                {
                    // Columns C onward were unlocked above. Re-locking A and B down to the last
                    // used row keeps stop id and name read-only while PropertyIDs stays editable.
                    int lastRow = range.LastRow().RowNumber();

                    // Keep StopID and StopName locked
                    wsStops.Range($"A1:B{lastRow}").Style.Protection.SetLocked(true);

                    // Row 1 holds the headers, so data rows start at row 2.
                    if (lastRow >= 2)
                    {
                        // White background for the instructions column
                        var howToUseRange = wsStops.Range($"E2:E{lastRow}");
                        howToUseRange.Style.Fill.PatternType = XLFillPatternValues.Solid;
                        howToUseRange.Style.Fill.BackgroundColor = XLColor.White;
                    }
                }
                
                // Allow cell formatting, inserting, scenarios, selecting unlocked cells and sort
                wsStops.Protection.AllowedElements =
                    XLSheetProtectionElements.FormatCells |
                    XLSheetProtectionElements.InsertColumns |
                    XLSheetProtectionElements.InsertHyperlinks |
                    XLSheetProtectionElements.InsertRows |
                    XLSheetProtectionElements.EditScenarios |
                    XLSheetProtectionElements.SelectUnlockedCells |
                    XLSheetProtectionElements.Sort;

                // Protect sheet with allowed elements and password
                wsStops.Protect("stopproperties.upload", XLProtectionAlgorithm.Algorithm.SimpleHash);

                using (var ms = new MemoryStream())
                {
                    wb.SaveAs(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Writes stops and instruction lines side by side, so the row count is the larger of the
        /// two. For example, 3 stops and 6 instruction entries give max(3, 5) = 5 rows, the last
        /// two with empty stop cells.
        /// </summary>
        public DataTable BuildStopPropertiesTable(List<Stop> stops, Dictionary<string, string> stopPropertyLookup, BulkUploadValidationResult lastResult, string lang = "en")
        {
            var table = new DataTable(MTStopPropertiesSheet);

            // Define columns
            table.Columns.Add("StopID", typeof(string));
            table.Columns.Add("StopName", typeof(string));
            table.Columns.Add("PropertyIDs", typeof(string));
            table.Columns.Add("Error", typeof(string));
            // The instructions header is translated, so its column name varies by language; the
            // upload reads only StopID and PropertyIDs by name.
            table.Columns.Add(_localizationService.Translate("how_to_use", lang) ?? "HOW TO USE", typeof(string));

            // Numeric ids come first in numeric order, then the rest alphabetically. For example,
            // "10", "9", "A1" sort as 9, 10, A1, not the string order 10, 9, A1. Ids too large for
            // int count as non-numeric.
            var stopData = stops
                .OrderBy(s => int.TryParse(s.StopId, out _) ? 0 : 1)
                .ThenBy(s => int.TryParse(s.StopId, out int num) ? num : int.MaxValue)
                .ThenBy(s => s.StopId)
                .ToList();

            // The first entry is the heading, which already serves as the column header, so rows
            // show entries from index 1 on.
            var howToUseInstructions = new List<string>
            {
                _localizationService.Translate("how_to_use", lang) ?? "HOW TO USE",
                "1. " + (_localizationService.Translate("go_to_mt_stop_properties_sheet", lang) ?? "Go to \"MT Stop Properties\" sheet"),
                "2. " + (_localizationService.Translate("fill_property_ids_column_only", lang) ?? "Fill the \"PropertyIDs\" column only"),
                "3. " + (_localizationService.Translate("use_comma_separated_ids", lang) ?? "Use comma-separated IDs (e.g., 1,2,3)"),
                "4. " + (_localizationService.Translate("leave_property_ids_empty_clear_all", lang) ?? "Leave PropertyIDs empty to clear all properties"),
                "5. " + (_localizationService.Translate("save_and_upload_file", lang) ?? "Save and upload the file")
            };

            int maxRows = Math.Max(stopData.Count, howToUseInstructions.Count - 1);

            for (int i = 0; i < maxRows; i++)
            {
                var stop = (i < stopData.Count) ? stopData[i] : null;
                string stopId = string.Empty;
                string stopName = string.Empty;
                string propertyIds = string.Empty;
                string error = string.Empty;

                if (stop != null)
                {
                    stopId = stop.StopId;
                    stopName = stop.StopName;
                    // By default the cell holds the stop's current mapping list, or stays empty
                    // when the stop has none.
                    propertyIds = stopPropertyLookup.TryGetValue(stop.StopId, out var ids) ? ids : string.Empty;

                    // When the last upload has rows for this stop, their uploaded ids replace the
                    // current ones and their errors are joined with semicolons. A rejected upload
                    // therefore shows what was typed rather than what is stored.
                    var stopResult = lastResult?.Data?.Where(x => x.StopId == stop.StopId).ToList();
                    if (stopResult != null && stopResult.Any())
                    {
                        propertyIds = string.Join(",", stopResult.SelectMany(x => x.PropertyIds));
                        error = string.Join(";", stopResult.SelectMany(x => x.Error));
                    }

                }

                // Row i shows instruction i+1, skipping the heading; rows past the last
                // instruction get an empty cell.
                string howToUse = i + 1 < howToUseInstructions.Count ? howToUseInstructions[i + 1] : string.Empty;

                table.Rows.Add(stopId, stopName, propertyIds, error, howToUse);
            }

            return table;
        }

        /// <summary>
        /// Both sources yield the same Stop type. VDV stops are copied field by field into a new
        /// list, and GTFS stops are returned as loaded.
        /// </summary>
        private async Task<IList<Stop>> LoadStopsAsync()
        {
            if (_hasVdvInfo)
            {
                // Passing CancellationToken.None means the caller cannot cancel this load.
                var vdvStops = await _vdvApiServices.LoadStopsAsync(cancellationToken: CancellationToken.None);

                // Convert to IList<Stop> if VDV returns a different type
                return vdvStops
                    .Select(x => new Stop()
                        {
                            StopId = x.StopId,
                            StopCode = x.StopCode,
                            StopName = x.StopName,
                            StopLat = x.StopLat,
                            StopLon = x.StopLon,
                            ZoneId = x.ZoneId,
                            ParentStation = x.ParentStation,
                            PlatformCode = x.PlatformCode
                        }
                    )
                    .ToList();
            }
            else
            {
                return await _gtfsApiServices.LoadStopsAsync();
            }
        }

        /// <summary>
        /// Rows are written in the given order; the export passes them sorted by id for the
        /// reference sheet named "Asset Property List".
        /// </summary>
        public DataTable BuildAssetPropertiesTable(List<BulkUploadAssetProperties> properties)
        {
            var table = new DataTable("Asset Property List");

            // Define columns
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Category", typeof(string));
            table.Columns.Add("Name", typeof(string));

            foreach (var item in properties)
            {
                table.Rows.Add(
                    item.Id,
                    item.Category,
                    item.Name
                );
            }

            return table;
        }
    }
}
