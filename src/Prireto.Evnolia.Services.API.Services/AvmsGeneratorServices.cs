/*
 * Builds a vehicle's AVMS XML payload files and writes them into a directory for that vehicle. A
 * file is skipped when its serialized hash projection matches the one recorded for the same path.
 * The GTFS path reads the vehicle's stop monitoring, runs one builder per delivery and hands the
 * results to Write. The dummy path writes only an empty planned pattern and an empty journey.
 * WriteXml is passed to every generator as the serializer. The static WrittenProjections map is
 * shared by all instances and used only under its lock, so parallel pushes for different vehicles
 * take turns writing.
 */
using System.Xml.Serialization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Prireto.Common.Core;
using Prireto.Evnolia.Domain.AVMS;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.AppCode.Builder;
using Prireto.Evnolia.Services.API.Services.Utils;

namespace Prireto.Evnolia.Services.API.Services;

/// <summary>
/// Writes a vehicle's AVMS payload files, the XML deliveries built from its GTFS stop monitoring, into
/// <c>{workingDir}/{vehicleLabel}/</c>, each named after its delivery. A file is rewritten only when its hash projection
/// changed since it was last written. A vehicle that is not on route gets a planned pattern and a journey without stops.
/// </summary>
public class AvmsGeneratorServices : IAvmsGeneratorServices
{
    /// <summary>The hash projection (as JSON) each payload file was last written with, by path; locked while writing.</summary>
    private static readonly Dictionary<string, string> WrittenProjections = new();

    private readonly IGtfsApiStore _gtfsApiStore;
    private readonly AvmsConfigSettings _avmsConfigSettings;
    /// <summary>
    /// The operator's time zone; only the journey monitoring delivery takes it.
    /// </summary>
    private readonly string _timeZone;
    private readonly ILogger<AvmsGeneratorServices> _logger;

    public AvmsGeneratorServices(IGtfsApiStore gtfsApiStore, IAvmsConfigSettingsProvider avmsConfigSettingsProvider,
        IOperatorInfoSettingsProvider operatorInfoSettingsProvider, ILoggerFactory loggerFactory)
    {
        _gtfsApiStore = gtfsApiStore;
        _avmsConfigSettings = avmsConfigSettingsProvider.Get();
        _timeZone = operatorInfoSettingsProvider.Get().TimeZoneInfo;
        _logger = loggerFactory.CreateLogger<AvmsGeneratorServices>();
    }

    public Response<AvmsXmlFilesResult> GenerateAvmsXmlFilesByVehicleLabel(string vehicleLabel, string workingDir)
    {
        var dtos = _gtfsApiStore.GetStopMonitoring(vehicleLabel);
        // With no entries the method returns before Write, so no file of the vehicle is touched,
        // and dtos[0] below cannot throw.
        if (dtos.Count == 0)
        {
            return Response<AvmsXmlFilesResult>.Error($"No stop monitoring for vehicle [{vehicleLabel}]", nameof(GenerateAvmsXmlFilesByVehicleLabel));
        }

        // The run, GNSS and vehicle-to-IP deliveries are built from this first entry alone; the
        // other four take the whole list.
        var first = dtos[0];
        // One Unix-seconds stamp for the pattern, journey and vehicle monitoring builders, so the
        // three deliveries of one call carry the same id.
        var id = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Only the planned pattern, pattern monitoring and journey deliveries are given this stop
        // count.
        var stops = _avmsConfigSettings.StopsPerDisplay;
        Write(vehicleLabel, workingDir,
        [
            AvmsPayloadFileGenerator.GeneratePlannedPatternDelivery(new PlannedPatternDeliveryBuilder().BuildUsingGtfs(dtos, false), "PlannedPatternDelivery.xml", WriteXml, stops),
            AvmsPayloadFileGenerator.GeneratePatternMonitoringDelivery(new PatternMonitoringDeliveryBuilder().BuildUsingGtfs(dtos, id), "PatternMonitoringDelivery.xml", WriteXml, stops),
            AvmsPayloadFileGenerator.GenerateJourneyMonitoringDelivery(new JourneyMonitoringDeliveryBuilder().BuildUsingGtfs(dtos, id)!, "JourneyMonitoringDelivery.xml", WriteXml, stops, _timeZone),
            AvmsPayloadFileGenerator.GenerateVehicleMonitoringDelivery(new VehicleMonitoringDeliveryBuilder().BuildUsingGtfs(dtos, id), "VehicleMonitoringDelivery.xml", WriteXml),
            AvmsPayloadFileGenerator.GenerateRunMonitoringDelivery(new RunMonitoringDeliveryBuilder().BuildUsingGtfs(first), "RunMonitoringDelivery.xml", WriteXml),
            AvmsPayloadFileGenerator.GenerateGnssLocationDelivery(new GnssLocationDeliveryBuilder().BuildUsingGtfs(first, first.Version)!, "GnssLocationDelivery.xml", WriteXml),
            AvmsPayloadFileGenerator.GenerateVehicleToIpDelivery(new VehicleToIpDeliveryBuilder().BuildUsingGtfs(first), "VehicleToIpDelivery.xml", WriteXml),
        ]);
        // The next stop information is built from the same stop monitoring list; the success
        // message is empty.
        return Response<AvmsXmlFilesResult>.Success(new AvmsXmlFilesResult { NextStopInfo = new AvmsNextStopInfoBuilder(dtos, vehicleLabel).Build() },
            "", nameof(GenerateAvmsXmlFilesByVehicleLabel));
    }

    public Response<AvmsXmlFilesResult> GenerateDummyAvmsXmlFilesByVehicleLabel(string vehicleLabel, string workingDir)
    {
        var stops = _avmsConfigSettings.StopsPerDisplay;
        Write(vehicleLabel, workingDir,
        [
            AvmsPayloadFileGenerator.GeneratePlannedPatternDelivery(new PlannedPatternDelivery { PlannedPattern = new PlannedPattern() }, "PlannedPatternDelivery.xml", WriteXml, stops),
            AvmsPayloadFileGenerator.GenerateJourneyMonitoringDelivery(new JourneyMonitoringDelivery { MonitoredJourney = new MonitoredJourney() }, "JourneyMonitoringDelivery.xml", WriteXml, stops, _timeZone),
        ]);
        // The result carries no NextStopInfo.
        return Response<AvmsXmlFilesResult>.Success(new AvmsXmlFilesResult(), "", nameof(GenerateDummyAvmsXmlFilesByVehicleLabel));
    }

    /// <summary>
    /// Task.Run moves the blocking file work onto the thread pool; the lock in Write still blocks
    /// that pool thread while another call writes.
    /// </summary>
    public Task<Response<AvmsXmlFilesResult>> GenerateAvmsXmlFilesByVehicleLabelAsync(string vehicleLabel, string workingDir) =>
        Task.Run(() => GenerateAvmsXmlFilesByVehicleLabel(vehicleLabel, workingDir));

    public Task<Response<AvmsXmlFilesResult>> GenerateDummyAvmsXmlFilesByVehicleLabelAsync(string vehicleLabel, string workingDir) =>
        Task.Run(() => GenerateDummyAvmsXmlFilesByVehicleLabel(vehicleLabel, workingDir));

    private void Write(string vehicleLabel, string workingDir, IList<AvmsPayloadFile> files)
    {
        // CreateDirectory also succeeds when the directory exists. FullName makes every dictionary
        // key an absolute path.
        var directory = Directory.CreateDirectory(Path.Combine(workingDir, vehicleLabel)).FullName;
        // The lock covers the whole batch, so checking, writing and recording a file cannot
        // interleave with another call.
        lock (WrittenProjections)
        {
            foreach (var file in files)
            {
                var path = Path.Combine(directory, file.FileName);
                // The projection is compared as a JSON string, so equal contents match even when
                // they are different objects.
                var projection = JsonConvert.SerializeObject(file.HashProjection());
                // The write is skipped only when the file still exists and its recorded projection
                // is equal. A deleted file is rewritten, and because the map lives in memory,
                // every file is written once again after a restart.
                if (File.Exists(path) && WrittenProjections.TryGetValue(path, out var written) && written == projection)
                {
                    continue;
                }

                // The payload is produced only when the file is actually written, so unchanged
                // files cost no serialization.
                using (var payload = file.PayloadFactory())
                {
                    File.WriteAllBytes(path, payload.ToArray());
                }

                // The projection is recorded only after the write returns, so a write that throws
                // leaves no record and is retried on the next call.
                WrittenProjections[path] = projection;
            }
        }
    }

    private MemoryStream WriteXml(object value, string description)
    {
        // The description only feeds this log line.
        _logger.LogDebug("Writing the {description}", description);
        var stream = new MemoryStream();
        var namespaces = new XmlSerializerNamespaces();
        // An empty prefix mapped to an empty namespace stops XmlSerializer from adding its default
        // xsi and xsd declarations.
        namespaces.Add(string.Empty, string.Empty);
        new XmlSerializer(value.GetType()).Serialize(stream, value, namespaces);
        // The stream is left at its end; Write uses ToArray, which returns the whole buffer
        // regardless of position.
        return stream;
    }
}
