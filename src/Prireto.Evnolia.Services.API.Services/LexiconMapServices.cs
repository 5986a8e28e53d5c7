/*
 * Imports lexicon maps (an original and a replaced string with a type and an active flag) from
 * Excel sheets, exports them and mapped stop names back to Excel, and passes simple load, get and
 * update calls through to the data service. The untyped import reads each row with the
 * MapLexiconRow overload that reads the Type column, collects reading errors, then runs
 * ValidateImportData for required fields, known types and duplicates before saving anything. Once
 * rows have been read and found non-empty, that import writes its outcome to an activity log under
 * subject type LEXICON_BULK_UPLOAD. DownloadLastResultAsync reads the newest such log back and
 * matches errors to rows by list position starting at one, the same numbering the validation uses.
 */
using ClosedXML.Excel;
using Prireto.Common.Core;
using Prireto.Common.Core.Extensions;
using Prireto.Common.Core.Utils;
using Prireto.Common.Localization.Interfaces;
using Prireto.Evnolia.DataAccess.Domain.Public;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Domain.Portal;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using static System.Net.Mime.MediaTypeNames;

namespace Prireto.Evnolia.Services.API.Services
{
    public class LexiconMapServices : ILexiconMapServices
    {
        private ILexiconMapDataServices _lexiconMapDataServices;
        private IGtfsApiServices _gtfsApiServices;
        private IEvnoliaPortalDataServices _evnoliaPortalDataServices;
        private readonly ILogger<LexiconMapServices> _logger;
        private ILocalizationService _localizationService;
        public LexiconMapServices(
            ILexiconMapDataServices lexiconMapDataServices,
            IGtfsApiServices gtfsApiServices,
            IEvnoliaPortalDataServices evnoliaPortalDataServices,
            ILocalizationService localizationService,
            ILoggerFactory loggerFactory)
        {
            _lexiconMapDataServices = lexiconMapDataServices;
            _gtfsApiServices = gtfsApiServices;
            _evnoliaPortalDataServices = evnoliaPortalDataServices;
            _localizationService = localizationService;
            _logger = loggerFactory.CreateLogger<LexiconMapServices>();
        }
        /// <summary>
        /// Imports every row under the given type and ignores any Type column in the sheet; rows
        /// are read by the three-argument MapLexiconRow, which treats a blank Is Active as true.
        /// Only a null Data from the helper stops this path, and it runs no duplicate or type
        /// validation and writes no activity log.
        /// </summary>
        public async Task<Response<IList<RowError>>> ImportAsync(LexiconMapType type, Stream stream, string lang = "en")
        {
            // The named argument type: binds to the overload that takes a fixed type; Transform is
            // called here without continueOnError.
            var resultData = ExcelHelper.Transform(stream, row =>
                MapLexiconRow(row, type: type.ToString()) // 返回类型为 (LexiconMap Result, IList<string> Errors)
            );

            if (resultData.Data == null)
            {
                return Response<IList<RowError>>.Warning(resultData.Errors, _localizationService.Translate("validation_errors_when_reading_data", lang) ?? "There's validation errors when read the data");
            }

            var result = await _lexiconMapDataServices.ImportAsync(resultData.Data);

            if (result.IsSuccess)
            {
                return Response<IList<RowError>>.Success(new List<RowError>());
            }

            return Response<IList<RowError>>.Error(result.Message!);
        }

        /// <summary>
        /// Imports rows whose type comes from each sheet's Type column. The order is empty-stream
        /// check, reading with continueOnError, empty-data warning, validation, logging, and only
        /// then saving, so nothing reaches the data service while any row error exists.
        /// </summary>
        public async Task<Response<IList<RowError>>> ImportAsync(Stream stream, string lang = "en")
        {
            try
            {
                if (stream == null || stream.Length == 0)
                {
                    return Response<IList<RowError>>.Error(_localizationService.Translate("file_is_empty_or_invalid", lang) ?? "File is empty or invalid");
                }
                // With two positional arguments the call binds to the overload whose only extra
                // parameter is lang; it reads the Type column and reports a missing column or bad
                // Is Active value per row while still returning the row.
                var result = ExcelHelper.Transform(stream, row => MapLexiconRow(row,lang), continueOnError: true);

                if (result.Data == null)
                {
                    return Response<IList<RowError>>.Error(_localizationService.Translate("file_is_empty_or_invalid", lang) ?? "There are errors reading the Excel file");
                }

                // Materialises the rows once so they can be counted and validated by index; row
                // numbers in validation errors come from this list's order.
                var data = await result.Data.ToListAsync();

                if (!data.Any())
                {
                    // Row number 0 marks a file-level problem rather than a specific data row.
                    RowError emptyDataError = new RowError()
                    {
                        RowNumber = 0,
                        Messages = new List<string>
                         {
                             _localizationService.Translate("no_data_found_in_file", lang) ?? "No data found in the file"
                         }
                    };

                    return Response<IList<RowError>>.Warning(
                        new List<RowError> { emptyDataError },
                        _localizationService.Translate("no_data_to_import", lang) ?? "No data to import"
                    );
                }


                // Validation runs before the reading errors are checked, but its results are
                // merged only when reading produced no errors.
                var validationErrors = ValidateImportData(data,lang);


                // When reading failed on any row, only the reading errors are logged and returned,
                // so those must be fixed before validation messages appear.
                if (result.Errors.Any())
                {
                    await LogBulkUploadAsync(result);
                    return Response<IList<RowError>>.Warning(
                        result.Errors,
                        _localizationService.Translate("error_reading_excel_file", lang) ?? "There are errors reading the Excel file"
                    );
                }
                // Validation errors join the reading errors in the same collection, so the
                // activity log written next records both kinds.
                foreach (var row in validationErrors)
                {
                    result.Errors.Add(row);
                }

                // The log is written whether or not validation failed, so DownloadLastResultAsync
                // can rebuild this attempt either way.
                await LogBulkUploadAsync(result);

                if (result.Errors.Any())
                {
                    return Response<IList<RowError>>.Warning(
                        result.Errors,
                        _localizationService.Translate("validation_errors_in_data", lang) ?? "There are validation errors in the data"
                    );
                }

                // Saving is reached only after every error check above came back empty.
                var importResult = await _lexiconMapDataServices.ImportAsync(result.Data);
                if (!importResult.IsSuccess)
                {
                    return Response<IList<RowError>>.Error(importResult.Message!);
                }

                var errors = new List<RowError>();
                // The count is prefixed to the message, e.g. 12 rows give "12 Records successfully
                // imported" with the English fallback.
                return Response<IList<RowError>>.Success(errors, $"{data.Count} {_localizationService.Translate("records_successfully_imported", lang) ?? "Records successfully imported"}");
            }
            catch (Exception ex)
            {
                // Any exception in the steps above, including one from reading the stream, becomes
                // an Error response carrying the exception message instead of propagating.
                return Response<IList<RowError>>.Error(
                    $"{_localizationService.Translate("error_occurred_during_import", lang) ?? "An error occurred during import"} : {ex.Message}"
                );
            }
        }


        /// <summary>
        /// Exports only the Original and Replaced columns for one type. The load sits outside the
        /// try, so a data-service exception reaches the caller instead of becoming an Error
        /// response.
        /// </summary>
        public async Task<Response<Stream>> ExportAsync(LexiconMapType type, string lang = "en")
        {
            var list = await _lexiconMapDataServices.LoadAllByTypeAsync(type.ToString());

            
            try
            {
                var dataItems = list.Select(x => new
                {
                    x.OldChars,
                    x.NewChars
                });

                // Keys are property names of the projected items and values are header texts;
                // these headers match the names the typed MapLexiconRow looks up
                // case-insensitively, so the file can go back through the typed ImportAsync.
                var columnMap = new Dictionary<string, string>
                {
                    { nameof(LexiconMap.OldChars), "Original" },
                    { nameof(LexiconMap.NewChars), "Replaced" }
                };

                var stream = ExcelHelper.ExportStream(dataItems, columnMap);

                return Response<Stream>.Success(stream);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"{_localizationService.Translate("error_exporting_lexicon_map_with_type", lang) ?? "Error during exporting the lexicon map data with type"} [{type}]", type);
                return Response<Stream>.Error($"{_localizationService.Translate("error_exporting_lexicon_map_with_type", lang) ?? "Error during exporting the lexicon map data with type"} {type}");
            }
        }

        /// <summary>
        /// Exports filtered maps with all four columns the untyped import reads, writing IsActive
        /// as the text TRUE or FALSE, which TryParseBoolean accepts on re-import.
        /// </summary>
        public async Task<Response<Stream>> ExportAsync(LexiconMapFilter filters, string lang = "en")
        {
            var list = await _lexiconMapDataServices.LoadAllAsync(filters);

            try
            {
                var dataItems = list.Select(x => new
                {
                    OldChars = x.OldChars,
                    NewChars = x.NewChars,
                    x.Type,
                    IsActive = x.IsActive ? "TRUE" : "FALSE"
                }).ToList();

                var columnMap = new Dictionary<string, string>
                {
                            { nameof(LexiconMap.OldChars), "Original" },
                            { nameof(LexiconMap.NewChars), "Replaced" },
                            { nameof(LexiconMap.Type), "Type" },
                            { nameof(LexiconMap.IsActive), "Is Active" }
                };

                var stream = ExcelHelper.ExportStream(dataItems, columnMap);

                return Response<Stream>.Success(stream);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, _localizationService.Translate("error_exporting_lexicon_map", lang) ?? "Error during exporting the lexicon map data");
                return Response<Stream>.Error(_localizationService.Translate("error_exporting_lexicon_map", lang) ?? "Error during exporting the lexicon map data");
            }
        }


        /// <summary>
        /// Rebuilds a sheet from the newest LEXICON_BULK_UPLOAD activity log written by
        /// LogBulkUploadAsync: each logged row plus an Error column, so rows can be corrected and
        /// uploaded again.
        /// </summary>
        public async Task<Response<Stream>> DownloadLastResultAsync(string lang = "en")
        {
            try
            {
                var lastLog = await _evnoliaPortalDataServices.GetLastLogByTypeAsync("LEXICON_BULK_UPLOAD");

                // Properties holds the JSON object with IsSuccess, Data and Error serialised by
                // LogBulkUploadAsync, read here into LexiconValidationResult.
                var lastResult = MTJsonConvert.DeserializeObject<LexiconValidationResult>(lastLog.Properties.RootElement.GetRawText());

                // Joins all messages of every RowError with this row number, each followed by a
                // semicolon; messages A and B give "A;B;", and a row without errors gives an empty
                // string.
                string GetErrorMessagesString(int rowNumber)
                {
                    var errorMessages = lastResult!.Error
                        .Where(x => x.RowNumber == rowNumber)
                        .Select(x => x.Messages)
                        .ToList();
                    string message = "";

                    foreach (var error in errorMessages)
                    {
                        foreach (var item in error)
                        {
                            message += item + ";";
                        }
                    }


                    return message;
                }

                // Returns the raw Is Active text that failed parsing, so the download shows what
                // was typed instead of the parsed default. Only the first RowError with this row
                // number is searched.
                string? GetIsActive(int rowNumber)
                {
                    var message = lastResult!.Error
                        .FirstOrDefault(x => x.RowNumber == rowNumber)?.Messages;
                    if (message == null || !message.Any())
                        return null;

                    // Is Active messages from the untyped MapLexiconRow start with that literal
                    // prefix, so this finds them whatever the translated remainder says.
                    string? messageIsActive = message.FirstOrDefault(m => m.Contains("Is Active"));
                    if (messageIsActive == null)
                        return null;
                    // Pulls the value out of the "(found: 'maybe')" suffix that MapLexiconRow
                    // appends, giving maybe.
                    var match = Regex.Match(messageIsActive, @"found:\s*'([^']+)'", RegexOptions.IgnoreCase);
                    if (match.Success)
                        return match.Groups[1].Value;

                    // The blank-column message has no found part; returning an empty string keeps
                    // the cell empty instead of showing FALSE. This matches only when the message
                    // text contains true/false.
                    if (messageIsActive.Contains("true/false"))
                        return "";
                    return null;
                }

                // index + 1 reproduces the numbering of ValidateImportData, so each logged row
                // meets its own errors; a null Data leaves dataItems null.
                var dataItems = lastResult?.Data?.Select((x, index) => new
                {
                    OldChars = x.OldChars,
                    NewChars = x.NewChars,
                    Type = x.Type,
                    IsActive = GetIsActive(index + 1) ?? (x.IsActive ? "TRUE" : "FALSE"), // Gọi function xử lý
                    Error = GetErrorMessagesString(index + 1)
                }).ToList();

                // The extra Error key names the anonymous property holding the joined messages.
                var columnMap = new Dictionary<string, string>
                {
                    { nameof(LexiconMap.OldChars), "Original" },
                    { nameof(LexiconMap.NewChars), "Replaced" },
                    { nameof(LexiconMap.Type), "Type" },
                    { nameof(LexiconMap.IsActive), "Is Active" },
                    { "Error", "Error" }
                };

                var stream = ExcelHelper.ExportStream(dataItems!, columnMap);

                return Response<Stream>.Success(stream);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,_localizationService.Translate("error_exporting_lexicon_map", lang) ?? "Error during exporting the lexicon map data");
                return Response<Stream>.Error(_localizationService.Translate("error_exporting_lexicon_map", lang) ?? "Error during exporting the lexicon map data");
            }
        }

        /// <summary>
        /// Exports each stop's original and current name ordered by StopId through
        /// OrderByNumberFirst; unlike the lexicon exports, its headers are translated.
        /// </summary>
        public async Task<Response<Stream>> ExportStopNamesAsync(string lang = "en")
        {
            var list = await _gtfsApiServices.LoadStopsAsync();

            try
            {
                var dataItems = list.OrderByNumberFirst(x => x.StopId)
                    .Select(x => new
                    {
                        x.OriginalStopName,
                        x.StopName
                    });

                var columnMap = new Dictionary<string, string>
                {
                    { "OriginalStopName", _localizationService.Translate("original", lang) ?? "Original" },
                    { "StopName", _localizationService.Translate("replaced", lang) ?? "Replaced" }
                };

                var stream = ExcelHelper.ExportStream(dataItems, columnMap);

                return Response<Stream>.Success(stream);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, _localizationService.Translate("error_exporting_mapped_stop_name", lang) ?? "Error during exporting the mapped stop name");
                return Response<Stream>.Error(_localizationService.Translate("error_exporting_mapped_stop_name", lang) ?? "Error during exporting the mapped stop name");
            }
        }

        /// <summary>
        /// Passes straight through to the data service, turning the enum into its name, the same
        /// string form the typed import stores as Type.
        /// </summary>
        public async Task<IList<LexiconMap>> LoadAllByTypeAsync(LexiconMapType type)
        {
            var list = await _lexiconMapDataServices.LoadAllByTypeAsync(type.ToString());

            return list;
        }

        /// <summary>
        /// Thin pass-through; the data service result is returned unchanged.
        /// </summary>
        public async Task<IList<LexiconMap>> LoadAllAsync()
        {
            var list = await _lexiconMapDataServices.LoadAllAsync();

            return list;
        }

        public async Task<LexiconMap> GetByIdAsync(long id)
        {
            var item = await _lexiconMapDataServices.GetByIdAsync(id);
            return item;
        }

        /// <summary>
        /// No validation happens here; the data service's Response is returned as is.
        /// </summary>
        public async Task<Response<LexiconMap>> UpdateAsync(long id, LexiconMapUpdate source)
        {
            var result = await _lexiconMapDataServices.UpdateAsync(id, source);
            return result;
        }

        /// <summary>
        /// Stores the outcome of one untyped import as an activity log whose Properties JSON has
        /// IsSuccess (true only when Errors is empty), the row Data enumerated again with
        /// ToListAsync, and the Error list; DownloadLastResultAsync finds the newest one by
        /// SubjectType.
        /// </summary>
        private async Task LogBulkUploadAsync(ExcelResult<LexiconMap> validationResult)
        {
            var log = new ActivityLog
            {
                LogName = "lexicon.upload",
                Description = $"Lexicon Bulk Upload {DateTime.UtcNow}",
                SubjectType = "LEXICON_BULK_UPLOAD",
                CreatedAt = DateTime.UtcNow,
                Properties = JsonDocument.Parse(MTJsonConvert.SerializeJsonObject(new
                {
                    IsSuccess = validationResult.Errors.Count() == 0,
                    Data = (await validationResult.Data.ToListAsync()),
                    Error = validationResult.Errors
                }))
            };

            await _evnoliaPortalDataServices.AddActivityLogAsync(log);
        }

        /// <summary>
        /// Checks each row for a required Original and Type, a known LexiconMapType and a repeated
        /// Original/Type pair. A row gets at most one RowError holding all its messages, and errors
        /// stay in row order.
        /// </summary>
        private List<RowError> ValidateImportData(List<LexiconMap> lexicons, string lang = "en")
        {
            var errors = new List<RowError>();
            var errorsByRow = new Dictionary<int, RowError>();

            var seenLexiconEntries = new Dictionary<string, int>();

            for (int i = 0; i < lexicons.Count; i++)
            {
                var lexicon = lexicons[i];
                var rowNumber = i + 1;

                // Creates the row's RowError on its first message and reuses it afterwards, so a
                // row failing three checks yields one RowError with three messages.
                void AddError(string message)
                {
                    if (!errorsByRow.TryGetValue(rowNumber, out var rowError))
                    {
                        rowError = new RowError { RowNumber = rowNumber };
                        errorsByRow[rowNumber] = rowError;
                        errors.Add(rowError);
                    }

                    rowError.Messages.Add(message);
                }

                if (string.IsNullOrWhiteSpace(lexicon.OldChars))
                {
                    AddError("Original " +(_localizationService.Translate("lexicon.original_is_required", lang) ?? "is required"));
                }

                if (string.IsNullOrWhiteSpace(lexicon.Type))
                {
                    AddError("Type " + (_localizationService.Translate("lexicon.type_is_required", lang) ?? "is required"));
                }

                // Parsing ignores case, so lower-case text matches a member name; IsDefined
                // rejects numeric text such as 99 that TryParse would accept. A blank Type fails
                // here too, so it gets both the required message and the invalid-type message.
                if (!Enum.TryParse<LexiconMapType>(lexicon.Type, true, out var parsedType) ||
                    !Enum.IsDefined(typeof(LexiconMapType), parsedType))
                {
                    var validTypes = string.Join(", ", Enum.GetNames(typeof(LexiconMapType)));
                    AddError(
                        $"'{lexicon.Type}' {(_localizationService.Translate("lexicon.invalid_type_value", lang) ?? "Invalid type value")}. {(_localizationService.Translate("lexicon.valid_values_are", lang) ?? "Valid values are")} : {validTypes}");
                }

                // The duplicate key joins Original and Type upper-cased, so abc with Stop and ABC
                // with STOP collide; the first row keeps the key, so if rows 2 and 5 match, row 5
                // gets "already exists at row 2" and row 2 gets nothing.
                if (!string.IsNullOrWhiteSpace(lexicon.OldChars) && !string.IsNullOrWhiteSpace(lexicon.Type))
                {
                    var key = $"{lexicon.OldChars.ToUpperInvariant()}|{lexicon.Type.ToUpperInvariant()}";
                    if (seenLexiconEntries.TryGetValue(key, out var originalRow))
                    {
                        AddError(
                            $"{(_localizationService.Translate("lexicon.duplicate_entry_original", lang) ?? "Duplicate entry: Original")} '{lexicon.OldChars}' " +
                            $"{(_localizationService.Translate("lexicon.with_type", lang) ?? "with Type")} '{lexicon.Type}' " +
                            $"{(_localizationService.Translate("lexicon.already_exists_at_row", lang) ?? "already exists at row")} {originalRow}");
                    }
                    else
                    {
                        seenLexiconEntries[key] = rowNumber;
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// Reads a row for the typed import: Type comes from the caller, a blank Is Active means
        /// true, and only text bool.TryParse accepts is allowed. Any error yields a null
        /// LexiconMap, and cell values are not trimmed.
        /// </summary>
        private (LexiconMap Result, IList<string> Errors) MapLexiconRow(IXLRow row, string type,string lang = "en")
        {
            // Finds the column whose first cell equals the header name, ignoring case, and reads
            // this row's cell in it; a missing column gives an empty string rather than an error.
            string Get(string colName)
            {
                return row.Worksheet.Columns()
                    .FirstOrDefault(m => m.FirstCell().GetString().Equals(colName, StringComparison.OrdinalIgnoreCase))
                    ?.Cell(row.RowNumber()).GetString() ?? string.Empty;
            }

            var errors = new List<string>();
            var originalStopName = Get("original");
            var stopName = Get("replaced");
            var isActiveStr = Get("is active");
            var isActive = true;

            if (string.IsNullOrWhiteSpace(originalStopName))
            {
                errors.Add("Original " + (_localizationService.Translate("lexicon.original_is_required", lang) ?? "is required"));
            }

            if (!string.IsNullOrWhiteSpace(isActiveStr) && !(bool.TryParse(isActiveStr, out isActive)))
            {
                errors.Add("Is Active " + (_localizationService.Translate("lexicon.is_valid_active_column2", lang) ?? "must be true/false"));
            }

            var result = errors.Count > 0 ? (null!, errors) :
            (
               new LexiconMap(originalStopName, stopName, type, isActive, 0),
                errors
            );

            return (result.Item1, result.Item2);
        }

        /// <summary>
        /// Reads a row for the untyped import with all four columns and trimmed values. Unlike the
        /// typed overload, Is Active is required and also accepts yes/no, y/n and 1/0; problems
        /// become messages but a LexiconMap is still returned unless reading throws.
        /// </summary>
        private (LexiconMap Result, IList<string> Errors) MapLexiconRow(IXLRow row, string lang = "en")
        {

            var errors = new List<string>();
            // Each missing header or failing cell adds a message and yields an empty string, so
            // one row can report several missing columns at once.
            string Get(string colName)
            {
                try
                {
                    var columnCell = row.Worksheet.Columns()
                        .FirstOrDefault(m => m.FirstCell().GetString().Equals(colName, StringComparison.OrdinalIgnoreCase));

                    if (columnCell == null)
                    {
                        errors.Add($"{_localizationService.Translate("lexicon.column", lang) ?? "Column"} '{colName}' {_localizationService.Translate("lexicon.not_found", lang) ?? "not found"}");
                        return string.Empty;
                    }

                    return columnCell.Cell(row.RowNumber()).GetString().Trim();
                }
                catch (Exception ex)
                {
                    errors.Add($"{_localizationService.Translate("error_reading_column", lang) ?? "Error reading column"} '{colName}': {ex.Message}");
                    return string.Empty;
                }
            }

           

            try
            {
                var oldChars = Get("original");
                var newChars = Get("replaced");
                var isActiveStr = Get("is active");
                var type = Get("type");

                // False is kept when the text is blank or unparseable, with a message added in
                // both cases.
                var isActive = false;
                if (!string.IsNullOrEmpty(isActiveStr))
                {
                    if (!TryParseBoolean(isActiveStr, out isActive))
                    {
                        errors.Add($"Is Active {(_localizationService.Translate("lexicon.is_valid_active_column", lang) ?? "Is Active column must be true/false, yes/no, or 1/0")} (found: '{isActiveStr}')");
                    }
                }
                else
                {
                    errors.Add("Is Active " + (_localizationService.Translate("lexicon.is_valid_active_column2", lang) ?? "Is Active column must be true/false"));
                }

                return (new LexiconMap(oldChars.Trim(), newChars.Trim(), type.Trim(), isActive, 0), errors);
            }
            catch (Exception ex)
            {
                errors.Add($"{_localizationService.Translate("lexicon.error_reading_row", lang) ?? "Error reading row"} : {ex.Message}");
                return (null!, errors);
            }
        }

        /// <summary>
        /// Accepts true/yes/1/y and false/no/0/n after trimming and lower-casing, e.g. " YES "
        /// gives true; any other text falls back to bool.TryParse on the untrimmed value. Empty
        /// text returns false with result false.
        /// </summary>
        static bool TryParseBoolean(string value, out bool result)
        {
            result = false;
            var normalized = value.Trim().ToLowerInvariant();

            if (string.IsNullOrEmpty(value))
                return result;

            switch (normalized)
            {
                case "true" or "yes" or "1" or "y":
                    result = true;
                    return true;
                case "false" or "no" or "0" or "n":
                    result = false;
                    return true;
                default:
                    return bool.TryParse(value, out result);
            }
        }




    }
}
