// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the import of the service alerts.
using System.Collections.Frozen;
using Microsoft.Extensions.Logging;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Entities.Enumerations;
using Prireto.Integration.GTFS.Interfaces;
using TransitRealtime;

namespace Prireto.Integration.GTFS.DataAccess.Tasks;

/// <summary>
/// Downloads the alert feed, stores it and replaces the entity selectors of the realtime state: one per informed entity,
/// each with its alert (texts in their first translation), grouped by each field it names (the route type by its name,
/// <c>Bus</c>, <c>Tram</c>, ...).
/// </summary>
public class ImportAlertGtfsTask
{
    private readonly IGTFSServices _gtfsServices;
    private readonly IGTFSRealTimeDataWriteServices _writeServices;
    private readonly IGtfsRealtimeStateWriter _stateWriter;
    private readonly ILogger<ImportAlertGtfsTask> _logger;

    public ImportAlertGtfsTask(IGTFSServices gtfsServices, IGTFSRealTimeDataWriteServices writeServices,
        IGtfsRealtimeStateWriter stateWriter, ILoggerFactory loggerFactory)
    {
        _gtfsServices = gtfsServices;
        _writeServices = writeServices;
        _stateWriter = stateWriter;
        _logger = loggerFactory.CreateLogger<ImportAlertGtfsTask>();
    }

    public async Task ExecuteAsync(TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        var feed = await _gtfsServices.LoadAlertFeedAsync(cts.Token);
        await _writeServices.AddFeedAsync(feed);

        var selectors = feed.Entity.Where(x => x.Alert is not null && !x.IsDeleted).SelectMany(x =>
        {
            var alert = new MTAlert
            {
                ActivePeriods = x.Alert.ActivePeriod.Select(p => new MTActivePeriod(p.HasStart ? (long)p.Start : null, p.HasEnd ? (long)p.End : null)).ToList(),
                Cause = x.Alert.Cause.ToString(),
                Effect = x.Alert.Effect.ToString(),
                HeaderText = x.Alert.HeaderText.GetText(),
                DescriptionText = x.Alert.DescriptionText.GetText()
            };
            return x.Alert.InformedEntity.Select(e => new MTEntitySelector
            {
                AgencyId = e.HasAgencyId ? e.AgencyId : null,
                RouteId = e.HasRouteId ? e.RouteId : null,
                RouteType = e.HasRouteType ? ((RouteType)e.RouteType).ToString() : null,
                TripId = e.Trip is { HasTripId: true } ? e.Trip.TripId : null,
                StopId = e.HasStopId ? e.StopId : null,
                Alert = alert
            });
        }).ToList();

        _stateWriter.EntitySelectorsByAgencyId = Group(selectors, x => x.AgencyId);
        _stateWriter.EntitySelectorsByRouteId = Group(selectors, x => x.RouteId);
        _stateWriter.EntitySelectorsByRouteType = Group(selectors, x => x.RouteType);
        _stateWriter.EntitySelectorsByTripId = Group(selectors, x => x.TripId);
        _stateWriter.EntitySelectorsByStopId = Group(selectors, x => x.StopId);
        _logger.LogDebug("Imported {count} informed entities of alerts", selectors.Count);
    }

    private static FrozenDictionary<string, MTEntitySelector[]> Group(List<MTEntitySelector> selectors, Func<MTEntitySelector, string?> key) =>
        selectors.Where(x => key(x) is not null).GroupBy(x => key(x)!).ToFrozenDictionary(g => g.Key, g => g.ToArray());
}

internal static class TranslatedStringExtensions
{
    /// <summary>The text of the first translation; empty when there is none.</summary>
    public static string GetText(this TranslatedString? thisItem) => thisItem?.Translation.FirstOrDefault()?.Text ?? string.Empty;
}
