/*
 * Accepts batches of proof-of-play records, validates them and saves them through the data layer.
 * It also reads dashboard, grouped and weekly play data, and exports the dashboard and grouped
 * results as Excel streams. Writes do not hit the data layer directly: CreateAsync only enqueues
 * the batch with a completion source. A background loop started in the constructor takes batches
 * off the queue one at a time, runs SaveProofsAsync and completes the caller's task with the
 * result. Read and export methods call the data layer directly and turn exceptions into Error
 * responses instead of throwing.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Prireto.Common.Core;
using Prireto.Common.Core.Utils;
using Prireto.Evnolia.Services.API.Domain.Campaign;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.Domain.Analytic;
using Prireto.Evnolia.Domain.Portal;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.IO;

namespace Prireto.Evnolia.Services.API.Services;

public class CampaignProofOfPlayService : ICampaignProofOfPlayService
{
    /// <summary>
    /// Data-layer service used for every read and write in this class.
    /// </summary>
    private readonly IProofOfPlayDataServices _proofOfPlayDataServices;
    private readonly ILogger<CampaignProofOfPlayService> _logger;
    /// <summary>
    /// Initial count of 1, so at most one holder at a time; the queue loop takes it around each
    /// save, so batches are saved one after another.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1);
    /// <summary>
    /// Each entry pairs a submitted batch with the completion source whose task was handed back to
    /// the submitter; the loop resolves it once the batch is saved or fails.
    /// </summary>
    private readonly ConcurrentQueue<(List<CampaignProofOfPlay>, TaskCompletionSource<Response<CampaignProofOfPlayResponse>>)> _queue = new();
    /// <summary>
    /// The queue loop keeps running for as long as this token is not cancelled.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    public CampaignProofOfPlayService(IProofOfPlayDataServices proofOfPlayDataServices, ILoggerFactory loggerFactory)
    {
        _proofOfPlayDataServices = proofOfPlayDataServices;
        _logger = loggerFactory.CreateLogger<CampaignProofOfPlayService>();
        // Starts the queue consumer on the thread pool and discards its task, so every instance of
        // the service runs its own loop from construction onward.
        _ = Task.Run(ProcessQueueAsync);
    }

    /// <summary>
    /// Returns at once with a task that completes only after the background loop has processed this
    /// batch. Failures arrive as an Error response, not as a faulted task.
    /// </summary>
    public Task<Response<CampaignProofOfPlayResponse>> CreateAsync(List<CampaignProofOfPlay> proofOfPlays)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller's continuation off the loop's
        // thread when SetResult is called, so a slow caller cannot hold up the next dequeue.
        var tcs = new TaskCompletionSource<Response<CampaignProofOfPlayResponse>>(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Enqueue((proofOfPlays, tcs));
        return tcs.Task;
    }

    /// <summary>
    /// Passes the filters to the data layer and wraps the paged rows in a Success response with an
    /// empty message. Any exception becomes an Error response carrying the exception message.
    /// </summary>
    public async Task<Response<PagedResult<ProofOfPlayDashboardData>>> GetProofOfPlayDataAsync(
        ProofOfPlayDashboardFilterParams filters)
    {
        var executionTime = Stopwatch.StartNew();
        try
        {
            var data = await _proofOfPlayDataServices.GetProofOfPlayDataAsync(filters);

            return Response<PagedResult<ProofOfPlayDashboardData>>.Success(data, "", nameof(GetProofOfPlayDataAsync));
        }
        catch (Exception ex)
        {
            // The doubled braces in the interpolated string leave a literal {executionTime}
            // placeholder, which the logger fills with the elapsed milliseconds argument.
            _logger.LogError(
                $"{nameof(CampaignProofOfPlayService)}.{nameof(GetProofOfPlayDataAsync)} -> error after [{{executionTime}}] ms",
                executionTime.ElapsedMilliseconds);
            return Response<PagedResult<ProofOfPlayDashboardData>>.Error(ex.Message, nameof(GetProofOfPlayDataAsync));
        }
    }

    /// <summary>
    /// Same wrapping as GetProofOfPlayDataAsync, but for the grouped query used by
    /// ExportGroupedAsync.
    /// </summary>
    public async Task<Response<PagedResult<ProofOfPlayGroupedResultDto>>> GetProofOfPlayGroupedDataAsync(
        ProofOfPlayDashboardFilterParams filters)
    {
        var executionTime = Stopwatch.StartNew();
        try
        {
            var data = await _proofOfPlayDataServices.GetProofOfPlayGroupedAsync(filters);

            return Response<PagedResult<ProofOfPlayGroupedResultDto>>.Success(data, "", nameof(GetProofOfPlayGroupedDataAsync));
        }
        catch (Exception ex)
        {
            _logger.LogError(
                $"{nameof(CampaignProofOfPlayService)}.{nameof(GetProofOfPlayGroupedDataAsync)} -> error after [{{executionTime}}] ms",
                executionTime.ElapsedMilliseconds);
            return Response<PagedResult<ProofOfPlayGroupedResultDto>>.Error(ex.Message, nameof(GetProofOfPlayGroupedDataAsync));
        }
    }

    /// <summary>
    /// Polling consumer: takes one batch at a time, saves it while holding the semaphore, then
    /// completes that batch's task. When the queue is empty it sleeps 50 ms before checking again.
    /// </summary>
    private async Task ProcessQueueAsync()
    {
        while (!_cts.Token.IsCancellationRequested)
        {
            if (_queue.TryDequeue(out var item))
            {
                await _semaphore.WaitAsync();
                try
                {
                    var response = await SaveProofsAsync(item.Item1);
                    item.Item2.SetResult(response);
                }
                catch (Exception ex)
                {
                    // Any exception that escapes the save still completes the caller's task, as an
                    // Error response, so the awaiting caller does not hang.
                    item.Item2.SetResult(Response<CampaignProofOfPlayResponse>.Error(ex.Message, nameof(ProcessQueueAsync)));
                }
                finally
                {
                    // Released in finally so a failed batch does not keep the next batch from
                    // acquiring the semaphore.
                    _semaphore.Release();
                }
            }
            else
                await Task.Delay(50);
        }
    }

    /// <summary>
    /// Splits the batch into records that have Id, VehicleId and CampaignId set and records missing
    /// any of them, then sends only the first group to the data layer. For example, three records
    /// where one has an empty VehicleId send two records, and the third record's Id is reported in
    /// ErrorIds.
    /// </summary>
    private async Task<Response<CampaignProofOfPlayResponse>> SaveProofsAsync(List<CampaignProofOfPlay> proofs)
    {
        var executionTimer = Stopwatch.StartNew();
        try
        {
            var validProofs = proofs
                .Where(p => !string.IsNullOrEmpty(p.Id)
                            && !string.IsNullOrEmpty(p.VehicleId)
                            && !string.IsNullOrEmpty(p.CampaignId))
                .ToList();

            // This condition is the exact negation of the one above, so every record falls into
            // exactly one of the two lists.
            var excludedProofs = proofs
                .Where(p => string.IsNullOrEmpty(p.Id)
                            || string.IsNullOrEmpty(p.VehicleId)
                            || string.IsNullOrEmpty(p.CampaignId))
                .ToList();

            // Fills null optional fields with an empty string, or with the default value of their
            // type for times and IsOnRoute. CampaignName is copied as is.
            var proofsDtos = validProofs.Select(p => new ProofOfPlayDto
            {
                Id = p.Id,
                VehicleId = p.VehicleId,
                CampaignId = p.CampaignId,
                CampaignName = p.CampaignName,
                CampaignType = p.CampaignType ?? string.Empty,
                WindowPlayed = p.WindowPlayed ?? string.Empty,
                ContentSource = p.ContentSource ?? string.Empty,
                RouteLine = p.RouteLine ?? string.Empty,
                RouteColor = p.RouteColor ?? string.Empty,
                StartTime = p.StartTime ?? default,
                StartGps = p.StartGps ?? string.Empty,
                StopPointStart = p.StopPointStart ?? string.Empty,
                StopTime = p.StopTime ?? default,
                StopGps = p.StopGps ?? string.Empty,
                StopPointStop = p.StopPointStop ?? string.Empty,
                IsOnRoute = p.IsOnRoute ?? default
            }).ToList();

            // On data-layer failure the whole batch is reported as an Error with the data layer's
            // message, and the excluded Ids are not returned.
            var dataResponse = await _proofOfPlayDataServices.CreateAsync(proofsDtos);
            if (dataResponse.IsSuccess)
            {
                // SuccessIds come from what the data layer reports as saved. ErrorIds list only
                // the records rejected here for missing keys; these Ids may themselves be null or
                // empty.
                var campaignResponse = new CampaignProofOfPlayResponse
                {
                    SuccessIds = dataResponse.Value.SuccessIds,
                    ErrorIds = excludedProofs?.Select(x => x.Id).ToList() ?? new List<string>()
                };
                _logger.LogDebug(
                    $"{nameof(CampaignProofOfPlayService)}.{nameof(SaveProofsAsync)} -> Saved in [{{executionTime}}] ms",
                    executionTimer.ElapsedMilliseconds);
                return Response<CampaignProofOfPlayResponse>.Success(campaignResponse, "", nameof(SaveProofsAsync));
            }
            return Response<CampaignProofOfPlayResponse>.Error(dataResponse.Message, nameof(SaveProofsAsync));
        }
        catch (Exception ex)
        {
            _logger.LogError(
                $"{nameof(CampaignProofOfPlayService)}.{nameof(SaveProofsAsync)} -> error after [{{executionTime}}] ms",
                executionTimer.ElapsedMilliseconds);
            return Response<CampaignProofOfPlayResponse>.Error(ex.Message, nameof(SaveProofsAsync));
        }
        return Response<CampaignProofOfPlayResponse>.Error("Failed to processing data", nameof(SaveProofsAsync));
    }

    /// <summary>
    /// Maps each weekly row to its campaign and its current-week and last-week values. A failed
    /// call, or a successful one with a null Value, yields an Error with the data layer's message.
    /// </summary>
    public async Task<Response<List<ProofOfPlayWeeklyResult>>> GetWeeklyPlayCountsAsync()
    {
        var executionTimer = Stopwatch.StartNew();
        try
        {
            var dataResponse = await _proofOfPlayDataServices.GetWeeklyPlayCountsAsync();
            if (dataResponse.IsSuccess && dataResponse.Value != null)
            {
                var weeklyResults = dataResponse.Value.Select(p => new ProofOfPlayWeeklyResult
                {
                    CampaignId = p.CampaignId,
                    CurrentWeek = p.CurrentWeek,
                    LastWeek = p.LastWeek
                }).ToList();

                _logger.LogDebug(
                    $"{nameof(CampaignProofOfPlayService)}.{nameof(GetWeeklyPlayCountsAsync)} -> Get in [{{executionTime}}] ms",
                    executionTimer.ElapsedMilliseconds);
                return Response<List<ProofOfPlayWeeklyResult>>.Success(weeklyResults, "", nameof(GetWeeklyPlayCountsAsync));
            }

            return Response<List<ProofOfPlayWeeklyResult>>.Error(dataResponse.Message, nameof(GetWeeklyPlayCountsAsync));
        }
        catch (Exception ex)
        {
            _logger.LogError(
                $"{nameof(CampaignProofOfPlayService)}.{nameof(GetWeeklyPlayCountsAsync)} -> error after [{{executionTime}}] ms",
                executionTimer.ElapsedMilliseconds);
            return Response<List<ProofOfPlayWeeklyResult>>.Error(ex.Message, nameof(GetWeeklyPlayCountsAsync));
        }
    }

    /// <summary>
    /// Fetches rows through GetProofOfPlayDataAsync with the same filters, projects them to export
    /// columns and lets ExcelHelper build the workbook stream. Any exception while building is
    /// logged and returned as a generic Error.
    /// </summary>
    public async Task<Response<Stream>> ExportAsync(ProofOfPlayDashboardFilterParams filters)
    {
        var data = await GetProofOfPlayDataAsync(filters);
        try
        {
            // TotalSeconds is formatted with up to two decimals: 12.345 becomes "12.35" and 12
            // becomes "12", while a null value stays null.
            var exportData = data.Value.Items
                .Select(x => new
                {
                    x.VehicleId,
                    x.CampaignId,
                    x.CampaignName,
                    x.CampaignType,
                    x.Display,
                    x.WindowPlayed,
                    x.ContentSource,
                    TotalSeconds = x.TotalSeconds?.ToString("0.##"),
                    x.StartTimeUtc,
                    x.StopTimeUtc,
                    x.StartGps,
                    x.StopGps,
                    x.StopPointStart,
                    x.StopPointStop,
                    x.RouteLine,
                    x.RouteColor
                })
                .ToList();

            // Keys are the property names of the projected rows, and values are the column titles
            // shown in the sheet.
            var headers = new Dictionary<string, string>
            {
                { nameof(ProofOfPlayDashboardData.VehicleId), "Vehicle Id" },
                { nameof(ProofOfPlayDashboardData.Display), "Display" },
                { nameof(ProofOfPlayDashboardData.CampaignId), "Campaign Id" },
                { nameof(ProofOfPlayDashboardData.CampaignName), "Campaign Name" },
                { nameof(ProofOfPlayDashboardData.CampaignType), "Type" },
                { nameof(ProofOfPlayDashboardData.ContentSource), "Content/Slide" },
                { nameof(ProofOfPlayDashboardData.StartTimeUtc), "Start" },
                { nameof(ProofOfPlayDashboardData.StopTimeUtc), "Stop" },
                { nameof(ProofOfPlayDashboardData.StartGps), "GPS Coordinates Start" },
                { nameof(ProofOfPlayDashboardData.StopGps), "GPS Coordinates Stop" },
                { nameof(ProofOfPlayDashboardData.RouteLine), "Route (color)" },
                { nameof(ProofOfPlayDashboardData.RouteColor), "Route Color" },
                { nameof(ProofOfPlayDashboardData.StopPointStart), "Stop/Station ID Start" },
                { nameof(ProofOfPlayDashboardData.StopPointStop), "Stop/Station ID Stop" }
            };

            var stream = ExcelHelper.ExportStream(exportData, headers);

            return Response<Stream>.Success(stream, "", nameof(ExportAsync));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error during exporting the proof of play data");

            return Response<Stream>.Error("Error during exporting the proof of play data", nameof(ExportAsync));
        }
    }

    /// <summary>
    /// Builds the grouped sheet through ExcelHelper, then reopens it with ClosedXML to add a block
    /// of filter values and totals above the table, style the header, freeze it and add an
    /// autofilter.
    /// </summary>
    public async Task<Response<Stream>> ExportGroupedAsync(ProofOfPlayDashboardFilterParams filters)
    {
        var data = await GetProofOfPlayGroupedDataAsync(filters);
        try
        {
            var exportData = data.Value.Items
                .Select(x => new
                {
                    VehicleId = x.VehicleId?.ToString(),
                    CampaignId = x.CampaignId?.ToString(),
                    WindowPlayed = x.WindowPlayed?.ToString(),
                    ContentSource = x.ContentSource?.ToString(),
                    MinStartDate = DateTimeOffset.FromUnixTimeSeconds(x.MinStartDate).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                    MaxStopDate = DateTimeOffset.FromUnixTimeSeconds(x.MaxStopDate).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                    RouteLines = x.RouteLines?.ToString(),
                    RouteColors = x.RouteColors?.ToString(),
                    TotalPlayed = x.TotalPlayed.ToString(),
                    TotalSeconds = x.TotalSeconds.ToString()
                })
                .ToList();

            var headers = new Dictionary<string, string>
            {
                { nameof(ProofOfPlayGroupedResultDto.VehicleId), "Vehicle Id" },
                { nameof(ProofOfPlayGroupedResultDto.CampaignId), "Campaign ID" },
                { nameof(ProofOfPlayGroupedResultDto.WindowPlayed), "Window Played" },
                { nameof(ProofOfPlayGroupedResultDto.ContentSource), "Content/Slide" },
                { nameof(ProofOfPlayGroupedResultDto.MinStartDate), "Min Start Date" },
                { nameof(ProofOfPlayGroupedResultDto.MaxStopDate), "Max Stop Date" },
                { nameof(ProofOfPlayGroupedResultDto.RouteLines), "Route Lines" },
                { nameof(ProofOfPlayGroupedResultDto.RouteColors), "Route Colors" },
                { nameof(ProofOfPlayGroupedResultDto.TotalPlayed), "Total Played" },
                { nameof(ProofOfPlayGroupedResultDto.TotalSeconds), "Total Seconds" }
            };

            var stream = ExcelHelper.ExportStream(exportData, headers);

            using (var workbook = new XLWorkbook(stream))
            {
                var worksheet = workbook.Worksheet(1);

                // Ten rows are inserted above the table: rows 1 to 9 hold labels and values, and
                // row 10 stays empty as a separator.
                int metadataRowCount = 10;

                var row1 = worksheet.Row(1);
                // Inserting above row 1 shifts everything the helper wrote down by ten rows. The
                // header that the code below expects in row 1 therefore ends up in row 11.
                row1.InsertRowsAbove(metadataRowCount);

                worksheet.Cell(1, 1).Value = "Campaign";
                // Filters that were not supplied are shown as "-".
                worksheet.Cell(1, 2).Value = filters.Campaign ?? "-";
                worksheet.Cell(2, 1).Value = "Vehicle";
                worksheet.Cell(2, 2).Value = filters.VehicleId ?? "-";
                worksheet.Cell(3, 1).Value = "Campaign Type";
                worksheet.Cell(3, 2).Value = filters.CampaignType ?? "-";
                worksheet.Cell(4, 1).Value = "Start Date";
                worksheet.Cell(4, 2).Value = filters.StartDate?.ToString("yyyy-MM-dd") ?? "-";
                worksheet.Cell(5, 1).Value = "End Date";
                worksheet.Cell(5, 2).Value = filters.EndDate?.ToString("yyyy-MM-dd") ?? "-";
                worksheet.Cell(6, 1).Value = "";
                worksheet.Cell(6, 2).Value = "";
                worksheet.Cell(7, 1).Value = "Total Played";
                // Totals come from the grouped result itself, not from summing the exported rows.
                worksheet.Cell(7, 2).Value = data.Value.TotalPlayed;
                worksheet.Cell(8, 1).Value = "Total Vehicles";
                worksheet.Cell(8, 2).Value = data.Value.TotalVehicles;
                worksheet.Cell(9, 1).Value = "Total Hours";
                worksheet.Cell(9, 2).Value = data.Value.TotalHours;

                // Bolds only the label column of the metadata block.
                worksheet.Range(1, 1, 9, 1).Style.Font.Bold = true;

                // With 10 metadata rows this is row 11, and it spans one column per header entry,
                // so 10 columns.
                int headerRow = metadataRowCount + 1;
                int totalColumns = headers.Count;
                var headerRange = worksheet.Range(headerRow, 1, headerRow, totalColumns);
                headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#4472C4");
                headerRange.Style.Font.FontColor = XLColor.White;
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                // Freezing through row 11 keeps both the metadata block and the table header
                // visible while scrolling.
                worksheet.SheetView.FreezeRows(headerRow);

                // The filter range runs from the header to the last used row. With no data rows it
                // covers only the header row.
                var dataRange = worksheet.Range(headerRow, 1, worksheet.LastRowUsed().RowNumber(), totalColumns);
                dataRange.SetAutoFilter();
                worksheet.Columns().AdjustToContents();

                // Saved to a new stream that outlives the using block, which disposes only the
                // workbook. The position is reset to 0 so the caller reads the file from the
                // start.
                var memoryStream = new MemoryStream();
                workbook.SaveAs(memoryStream);
                memoryStream.Position = 0;

                return Response<Stream>.Success(memoryStream, "", nameof(ExportGroupedAsync));
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error during exporting the proof of play data");

            return Response<Stream>.Error("Error during exporting the proof of play data", nameof(ExportGroupedAsync));
        }
    }
}
