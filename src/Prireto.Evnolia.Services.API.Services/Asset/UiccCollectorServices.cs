/*
 * Collects SIM card details (ICCID, IMSI, operator code and name) over SSH from the R5 and R1
 * devices of online vehicles, at most once per UTC day per device. CollectAsync loads
 * reachability, keeps the online vehicles and loads the daily tracking map from a JSON file. It
 * then starts the work in the background without awaiting it, so it returns before any device is
 * queried. Up to five vehicles are processed at a time. Each device's mmcli output is parsed,
 * appended to a daily CSV file and marked in the shared tracking map, which is rewritten to disk.
 * All records are then upserted in one batch. A static per-path semaphore map serialises access to
 * the files.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using Prireto.Common.Core;
using Prireto.Common.Core.Configuration;
using Prireto.Common.Core.Extensions;
using Prireto.Common.Core.Utils;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Domain.Dashboard.Vehicle;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.Asset;

public class UiccCollectorServices : IUiccCollectorServices
{
    /// <summary>
    /// Static, so it is shared by every instance and keyed by full file path; a semaphore is
    /// created once per path and is never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _fileLocks = new();

    private readonly IVehicleStatusServices _vehicleStatusServices;
    private readonly IUiccSshCommandService _uiccSshCommandService;
    private readonly IUiccPropertyDataServices _uiccPropertyDataServices;
    private readonly IOperatorInfoSettingsProvider _operatorInfoSettingsProvider;
    private readonly ILogger<UiccCollectorServices> _logger;
    private readonly string _workingDirectory;
    private readonly string _trackingFilePath;

    public UiccCollectorServices(
        IVehicleStatusServices vehicleStatusServices,
        IUiccSshCommandService uiccSshCommandService,
        IUiccPropertyDataServices uiccPropertyDataServices,
        IOperatorInfoSettingsProvider operatorInfoSettingsProvider,
        ILoggerFactory loggerFactory)
    {
        _vehicleStatusServices = vehicleStatusServices;
        _uiccSshCommandService = uiccSshCommandService;
        _uiccPropertyDataServices = uiccPropertyDataServices;
        _operatorInfoSettingsProvider = operatorInfoSettingsProvider;
        _logger = loggerFactory.CreateLogger<UiccCollectorServices>();
        _workingDirectory = FileHelper.EnsureTrailingDelimiter(ConfigurationHelper.Get().GetString("Application:WorkingDirectory"));
        // The tracking file is a JSON object that maps "{deviceType}_{vehicleNo}" to the UTC date,
        // as yyyy-MM-dd, of the last successful collection.
        _trackingFilePath = _workingDirectory + "uicc_daily_tracking.json";
    }

    /// <summary>
    /// Returns as soon as the background task has started. Exceptions thrown outside the
    /// per-vehicle catch, for example by the final upsert, never reach the caller.
    /// </summary>
    public async Task CollectAsync()
    {
        OperatorInfoSettings operatorInfoSettings = _operatorInfoSettingsProvider.Get();
        IList<VehicleDeviceReachability> reachabilities = await _vehicleStatusServices.LoadDeviceReachabilityAsync(operatorInfoSettings.Key);

        // A vehicle is kept if either device is online; CollectUiccFromVehicleAsync checks each
        // device again on its own flag.
        List<VehicleDeviceReachability> onlineVehicles = reachabilities
            .Where(v => v.IsOnlineR5 || v.IsOnlineR1)
            .ToList();

        if (onlineVehicles.Count == 0)
        {
            _logger.LogDebug("No online vehicles found for UICC collection");
            return;
        }

        _logger.LogDebug("Starting UICC collection for [{count}] online vehicles", onlineVehicles.Count);

        // Loaded before the background task starts; this one dictionary instance is then read and
        // written by all parallel workers.
        ConcurrentDictionary<string, string> tracking = await LoadTrackingAsync();

        _ = Task.Run(async () => await ProcessVehiclesAsync(onlineVehicles, tracking));
    }

    private async Task ProcessVehiclesAsync(
        IList<VehicleDeviceReachability> vehicles,
        ConcurrentDictionary<string, string> tracking)
    {
        // At most five vehicles run at once; within one vehicle, R5 and then R1 are queried one
        // after the other.
        ParallelOptions parallelOptions = new() { MaxDegreeOfParallelism = 5 };

        // A concurrent bag is used because parallel workers add results at the same time.
        ConcurrentBag<VehicleUiccUpsert> collected = [];

        await Parallel.ForEachAsync(vehicles, parallelOptions, async (vehicle, ct) =>
        {
            // A failure is logged and swallowed per vehicle so that the other vehicles continue.
            // An R5 record added before an R1 failure stays in the batch.
            try
            {
                await CollectUiccFromVehicleAsync(vehicle, collected, tracking);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UICC collection failed for vehicle [{name}] (ID:{id}): {msg}",
                    vehicle.VehicleName, vehicle.VehicleNo, ex.Message);
            }
        });

        // Nothing is upserted when no device produced a record; otherwise all records go in one
        // call after every vehicle has finished.
        if (!collected.IsEmpty)
        {
            await _uiccPropertyDataServices.UpsertAsync(collected.ToList());
        }

        _logger.LogDebug("UICC collection completed for [{count}] vehicles, [{records}] UICC records",
            vehicles.Count, collected.Count);
    }

    private async Task CollectUiccFromVehicleAsync(
        VehicleDeviceReachability vehicle,
        ConcurrentBag<VehicleUiccUpsert> collected,
        ConcurrentDictionary<string, string> tracking)
    {
        // Each device is queried only when it is online and has a non-empty IP address, so one
        // vehicle yields zero, one or two records.
        if (vehicle.IsOnlineR5 && !string.IsNullOrEmpty(vehicle.R5IPAddress))
        {
            VehicleUiccUpsert? result = await CollectForDeviceAsync(vehicle, vehicle.R5IPAddress, "R5", tracking);
            if (result != null)
            {
                collected.Add(result);
            }
        }

        if (vehicle.IsOnlineR1 && !string.IsNullOrEmpty(vehicle.R1IPAddress))
        {
            VehicleUiccUpsert? result = await CollectForDeviceAsync(vehicle, vehicle.R1IPAddress, "R1", tracking);
            if (result != null)
            {
                collected.Add(result);
            }
        }
    }

    private async Task<VehicleUiccUpsert?> CollectForDeviceAsync(
        VehicleDeviceReachability vehicle,
        string ipAddress,
        string deviceType,
        ConcurrentDictionary<string, string> tracking)
    {
        // For example, device "R1" on vehicle 42 gives the key "R1_42". A device is skipped only
        // when its stored date equals today's UTC date string, so it is collected again after UTC
        // midnight.
        string key = $"{deviceType}_{vehicle.VehicleNo}";
        string today = DateTime.UtcNow.ToString("yyyy-MM-dd");

        if (tracking.TryGetValue(key, out string? lastCollected) && lastCollected == today)
        {
            _logger.LogDebug("Skip [{key}] - already collected today", key);
            return null;
        }

        _logger.LogDebug("Collecting UICC [{deviceType}] [{name}] @ [{ip}]",
            deviceType, vehicle.VehicleName, ipAddress);

        // The vehicle number is passed as VehicleId; the SSH service uses it in the connection
        // name and the log file name.
        VehicleIp vehicleIp = new() { VehicleId = vehicle.VehicleNo, IpAddress = ipAddress };

        // Step 1: SIM index via uci + mmcli small query
        int? simIndex = await GetSimIndexAsync(vehicleIp, deviceType);

        // Null covers a failed SSH call, a missing SIM path and an unparsable index alike.
        if (simIndex == null)
        {
            _logger.LogWarning("SIM not found [{name}] @ [{ip}]", vehicle.VehicleName, ipAddress);
            return null;
        }

        // Step 2: mmcli non-loop on discovered SIM
        string? mmcliOutput = await ExecuteRemoteCommandAsync(vehicleIp, $"mmcli -i {simIndex} --output-keyvalue");

        // Null means the SSH call did not succeed; an empty but successful output continues and
        // then fails the ICCID check.
        if (mmcliOutput == null)
        {
            _logger.LogWarning("mmcli no output [{name}] @ [{ip}]", vehicle.VehicleName, ipAddress);
            return null;
        }

        // Parse values
        string? iccid = ParseKeyValue(mmcliOutput, "sim.properties.iccid");

        // Only the ICCID is required; IMSI and operator values may be null and are still written
        // and upserted.
        if (string.IsNullOrEmpty(iccid))
        {
            _logger.LogWarning("ICCID not found [{name}] @ [{ip}]", vehicle.VehicleName, ipAddress);
            return null;
        }

        _logger.LogInformation("ICCID [{iccid}] [{deviceType}] [{name}]", iccid, deviceType, vehicle.VehicleName);

        // A key missing from the mmcli output yields null for that value.
        string? imsi = ParseKeyValue(mmcliOutput, "sim.properties.imsi");
        string? operatorId = ParseKeyValue(mmcliOutput, "sim.properties.operator-code");
        string? operatorName = ParseKeyValue(mmcliOutput, "sim.properties.operator-name");

        // Record to daily file
        await AppendResultToFileAsync(vehicle.VehicleNo, vehicle.VehicleName, deviceType, iccid, imsi, operatorId, operatorName);

        // Mark as collected today
        tracking[key] = today;
        // The entry is set in memory first. The whole map is then written after each successful
        // device, and a failed write is only logged, so the in-memory entry still prevents a
        // repeat within this run. The CSV line and the tracking entry are written before the batch
        // upsert, so a later upsert failure leaves the device marked as collected for the day.
        await SaveTrackingAsync(tracking);

        // Each value is built from a property code, a display label and the parsed value.
        List<UiccPropertyValue> vehicleUiccDatas =
        [
            new UiccPropertyValue("iccid", "ICCID", iccid),
            new UiccPropertyValue("imsi", "IMSI", imsi),
            new UiccPropertyValue("operator_id", "Operator ID", operatorId),
            new UiccPropertyValue("operator_name", "Operator Name", operatorName),
        ];

        return new VehicleUiccUpsert(vehicle.VehicleNo, deviceType, vehicleUiccDatas);

    }

    /// <summary>
    /// Chooses the network interface by device type: "R1" in any letter case maps to "internet",
    /// and every other type maps to "private". The remote shell expands the uci lookup into the
    /// modem argument for mmcli -m.
    /// </summary>
    private async Task<int?> GetSimIndexAsync(VehicleIp vehicleIp, string deviceType)
    {
        // R5 = private, R1 = internet
        string virtualInterface = deviceType.Equals("R1", StringComparison.OrdinalIgnoreCase) ? "internet" : "private";

        string cmd = $"mmcli -m $(uci get network.{virtualInterface}.device) --output-keyvalue";

        string? mmcliOutput = await ExecuteRemoteCommandAsync(vehicleIp, cmd);
        if (mmcliOutput == null)
        {
            return null;
        }

        // For example, a line ".sim : /org/freedesktop/ModemManager1/SIM/0" captures the full
        // object path in group 1; only the first match is used.
        Match simMatch = Regex.Match(mmcliOutput, @"\.sim\s+:\s*(/org/freedesktop/ModemManager1/SIM/(\d+))", RegexOptions.IgnoreCase);
        if (!simMatch.Success)
        {
            return null;
        }

        // Takes the text after the last slash, so ".../SIM/3" gives 3. TryParse returns null for
        // digit runs that overflow an int.
        int slashIndex = simMatch.Groups[1].Value.LastIndexOf('/');
        if (slashIndex < 0 ||
            !int.TryParse(simMatch.Groups[1].Value[(slashIndex + 1)..], out int simIndex))
        {
            return null;
        }

        return simIndex;
    }

    /// <summary>
    /// Any response that is not a success yields null; only a success hands back the command's
    /// captured Content.
    /// </summary>
    private async Task<string?> ExecuteRemoteCommandAsync(VehicleIp vehicleIp, string command)
    {
        Response<Common.Network.Domain.NetworkCommandResponse> response =
            await _uiccSshCommandService.ExecuteQuietAsync(vehicleIp, command);
        return response.IsSuccess ? response.Value!.Content : null;
    }

    /// <summary>
    /// Multiline mode lets ^ and $ match each line. The key is escaped, so its dots are literal,
    /// and the first matching line wins. For example, "sim.properties.operator-name : Foo Net"
    /// gives "Foo Net". Trim also removes a trailing \r, which $ leaves in the captured value on
    /// CRLF output.
    /// </summary>
    private static string? ParseKeyValue(string output, string key)
    {
        Match match = Regex.Match(output, $"^{Regex.Escape(key)}\\s+:\\s*(.+)$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    private async Task AppendResultToFileAsync(string vehicleId, string vehicleName, string deviceType,
        string iccid, string? imsi, string? operatorId, string? operatorName)
    {
        // One CSV file is written per UTC day under the uicc_results folder.
        string resultDir = FileHelper.EnsureTrailingDelimiter(_workingDirectory + "uicc_results");
        FileHelper.EnsureDirectoryExists(resultDir);
        string filePath = resultDir + $"uicc_{DateTime.UtcNow:yyyyMMdd}.csv";

        // Quotes a value that contains a comma or a quote and doubles its inner quotes, so Bus
        // "A",1 becomes "Bus ""A"",1". A null value stays null and prints as empty. Only the two
        // name fields go through this.
        static string? Field(string? value) => value?.IndexOfAny([',', '"']) >= 0 ? $"\"{value.Replace("\"", "\"\"")}\"" : value;
        string line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss},{vehicleId},{Field(vehicleName)},{deviceType},{iccid},{imsi},{operatorId},{Field(operatorName)}{Environment.NewLine}";

        // One lock per path stops parallel workers from interleaving header creation and appended
        // lines.
        SemaphoreSlim semaphore = _fileLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync();
        try
        {
            // Because the existence check runs under the lock, the header is written only once per
            // file.
            if (!File.Exists(filePath))
            {
                await File.WriteAllTextAsync(filePath, $"CollectedAt,VehicleId,VehicleName,DeviceType,ICCID,IMSI,OperatorId,OperatorName{Environment.NewLine}");
            }
            await File.AppendAllTextAsync(filePath, line);
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// A missing file, a JSON null, or any read or parse error returns an empty map, so every
    /// device is collected again. A return inside the try still passes through finally, which
    /// releases the lock.
    /// </summary>
    private async Task<ConcurrentDictionary<string, string>> LoadTrackingAsync()
    {
        SemaphoreSlim semaphore = _fileLocks.GetOrAdd(_trackingFilePath, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync();
        try
        {
            if (File.Exists(_trackingFilePath))
            {
                string json = await File.ReadAllTextAsync(_trackingFilePath);
                Dictionary<string, string>? data = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                // A JSON "null" document deserialises to null and is turned into an empty map.
                return data != null ? new ConcurrentDictionary<string, string>(data) : [];
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to load tracking file: {msg}", ex.Message);
        }
        finally
        {
            semaphore.Release();
        }
        return [];
    }

    /// <summary>
    /// Serialises the whole shared map under the file lock. A write failure is only logged, so the
    /// file may lag behind memory.
    /// </summary>
    private async Task SaveTrackingAsync(ConcurrentDictionary<string, string> tracking)
    {
        SemaphoreSlim semaphore = _fileLocks.GetOrAdd(_trackingFilePath, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync();
        try
        {
            string json = JsonSerializer.Serialize(tracking);
            await File.WriteAllTextAsync(_trackingFilePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to save tracking file: {msg}", ex.Message);
        }
        finally
        {
            semaphore.Release();
        }
    }
}
