// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): imports the NDOV timetable.
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Integration.NDOV.DataAccess.Interfaces;
using Prireto.Integration.NDOV.Interfaces;

namespace Prireto.Integration.NDOV.DataAccess.Tasks;

/// <summary>
/// Downloads the timetable feed, a zip of KV1 tables: pipe-separated files whose first line names the fields in
/// brackets and whose rows start with their record type. The fields of <see cref="Tables"/> replace the stored
/// timetable; other record types are skipped. The feed's SHA-256 is the timetable's version: an import that is not
/// forced leaves a timetable of the same version in place.
/// </summary>
public class ImportTimeTableTask
{
    private static readonly (string Table, string RecordType, string[] Fields)[] Tables =
    [
        ("lines", "LINE", ["DataOwnerCode", "LinePlanningNumber", "LinePublicNumber", "LineName", "TransportType", "LineColor", "LineTextColor"]),
        ("destinations", "DEST", ["DataOwnerCode", "DestCode", "DestNameFull"]),
        ("user_stops", "USRSTOP", ["DataOwnerCode", "UserStopCode", "Name", "StopSideCode", "Latitude", "Longitude"]),
        ("journeys", "PUJO", ["DataOwnerCode", "LinePlanningNumber", "JourneyNumber", "DestCode"]),
        ("journey_passes", "PUJOPASS", ["DataOwnerCode", "LinePlanningNumber", "JourneyNumber", "StopOrder", "UserStopCode", "TargetArrivalTime", "TargetDepartureTime"])
    ];

    private readonly INdovServices _services;
    private readonly INdovDataWriteServices _dataWriteServices;
    private readonly ILogger<ImportTimeTableTask> _logger;

    public ImportTimeTableTask(INdovServices services, INdovDataWriteServices dataWriteServices, ILoggerFactory loggerFactory)
    {
        _services = services;
        _dataWriteServices = dataWriteServices;
        _logger = loggerFactory.CreateLogger<ImportTimeTableTask>();
    }

    /// <summary>True when imported; false (an information) when not forced and the feed is the stored timetable.</summary>
    public async Task<Response<bool>> ExecuteAsync(bool force = true)
    {
        try
        {
            var feed = await _services.DownloadTimetableAsync();
            var rows = Tables.ToDictionary(x => x.RecordType, _ => new List<string[]>());
            using var zip = new ZipArchive(new MemoryStream(feed));
            foreach (var entry in zip.Entries)
            {
                using var reader = new StreamReader(entry.Open());
                var header = (reader.ReadLine() ?? string.Empty).Split('|').Select(x => x.Trim('[', ']')).ToList();
                for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    var values = line.Split('|');
                    var table = Tables.FirstOrDefault(x => x.RecordType == values[0]);
                    if (table.Fields is null)
                    {
                        continue;
                    }

                    rows[table.RecordType].Add(table.Fields.Select(field => header.IndexOf(field) is var index and >= 0 && index < values.Length
                        ? values[index]
                        : throw new InvalidDataException($"{entry.Name}: {table.RecordType} without {field}")).ToArray());
                }
            }

            var version = Convert.ToHexString(SHA256.HashData(feed));
            if (!await _dataWriteServices.SaveTimetableAsync(version, Tables.Select(x => (x.Table, x.Fields, rows[x.RecordType])).ToList(), force))
            {
                return Response<bool>.Info(false, $"The timetable {version} is imported already", nameof(ExecuteAsync));
            }

            _logger.LogInformation("Imported the NDOV timetable {version}", version);
            return Response<bool>.Success(true, method: nameof(ExecuteAsync));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on importing the NDOV timetable: [{message}]", ex.Message);
            return Response<bool>.Error(ex.Message, nameof(ExecuteAsync));
        }
    }
}
