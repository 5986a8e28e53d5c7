// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): the poller of the KV6 feed
// (here a file on the file server on 127.0.0.1 over stubs/www/ndov).
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Prireto.Integration.NDOV.DataAccess.Interfaces;
using Prireto.Integration.NDOV.Interfaces;

namespace Prireto.Integration.NDOV.DataAccess;

/// <summary>
/// Every <c>NdovServicesSettings:Kv6PollingIntervalSeconds</c> reads the vehicles' KV6 messages from
/// <c>Kv6FeedUrl</c> and stores those not stored yet in ndov.vehicle_messages. The feed is in the style of the KV1
/// tables: pipe-separated, a first line naming the fields in brackets, then one message a line starting with its type;
/// <c>RecordedAt</c> is ISO 8601 with its offset, the position WGS84, an empty value none.
/// </summary>
public class PollingKv6Task : BackgroundService
{
    private static readonly string[] Fields =
    [
        "MessageType", "DataOwnerCode", "LinePlanningNumber", "OperatingDay", "JourneyNumber", "VehicleNumber", "UserStopCode",
        "Punctuality", "Latitude", "Longitude", "RecordedAt"
    ];

    private readonly INdovServices _services;
    private readonly INdovDataWriteServices _dataWriteServices;
    private readonly INdovServicesSettingsProvider _settingsProvider;
    private readonly ILogger<PollingKv6Task> _logger;

    public PollingKv6Task(INdovServices services, INdovDataWriteServices dataWriteServices, INdovServicesSettingsProvider settingsProvider,
        ILoggerFactory loggerFactory)
    {
        _services = services;
        _dataWriteServices = dataWriteServices;
        _settingsProvider = settingsProvider;
        _logger = loggerFactory.CreateLogger<PollingKv6Task>();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(_settingsProvider.Get().Kv6PollingIntervalSeconds));
        do
        {
            try
            {
                var lines = (await _services.DownloadVehicleMessagesAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var header = lines.FirstOrDefault()?.Split('|').Select(x => x.Trim('[', ']')).ToList() ?? [];
                var rows = lines.Skip(1).Select(line => line.Split('|')).Select(values => Fields.Select(field =>
                    header.IndexOf(field) is var index and >= 0 && index < values.Length
                        ? values[index]
                        : throw new InvalidDataException($"KV6 message without {field}: {string.Join('|', values)}")).ToArray()).ToList();
                if (rows.Count > 0 && await _dataWriteServices.SaveVehicleMessagesAsync(Fields, rows) is var added and > 0)
                {
                    _logger.LogInformation("Stored {count} new KV6 messages", added);
                }
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Error on polling the KV6 feed: [{message}]", ex.Message);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
