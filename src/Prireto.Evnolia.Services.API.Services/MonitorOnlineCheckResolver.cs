using System.Collections.Generic;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Domain.Settings;
using Microsoft.Extensions.Logging;
using Prireto.Evnolia.Services.API.Services.Utils;
using OnlineCheckMatch = Prireto.Evnolia.Domain.Enumerations.OnlineCheckMatch;
using OnlineCheckMechanism = Prireto.Evnolia.Domain.Enumerations.OnlineCheckMechanism;

namespace Prireto.Evnolia.Services.API.Services;

/// <summary>
/// Resolves, per monitor, the online-check policy from the display configurations. This gives a more
/// realistic reporting output for IOT smart boards beside the current vpn online status.
/// </summary>
public class MonitorOnlineCheckResolver
{
    private readonly IDisplayConfigurationProvider _displayConfigurationProvider;
    private readonly ILogger<MonitorOnlineCheckResolver> _logger;

    public MonitorOnlineCheckResolver(IDisplayConfigurationProvider displayConfigurationProvider, ILoggerFactory loggerFactory)
    {
        _displayConfigurationProvider = displayConfigurationProvider;
        _logger = loggerFactory.CreateLogger<MonitorOnlineCheckResolver>();
    }

    /// <summary>
    /// Builds the lookup keyed on (vehicle number, monitor name) where the display's
    /// <c>DisplayName</c> ends with that monitor. Only displays that set a policy are included; all other
    /// monitors fall back to the operator default.
    /// </summary>
    public MonitorOnlineChecks Build()
    {
        var byMonitor = new Dictionary<(string VehicleNo, string MonitorName), 
            (OnlineCheckMechanism? Mechanism, OnlineCheckMatch? Match)>();

        foreach (var configurationDto in _displayConfigurationProvider.DisplayConfigurations)
        {
            // Displays that set neither axis are skipped without parsing or a warning.
            if (configurationDto.OnlineCheckMechanisms == null && configurationDto.OnlineCheckMatch == null)
                continue;

            var mechanisms = OnlineCheck.ParseMechanisms(configurationDto.OnlineCheckMechanisms);
            var match = OnlineCheck.ParseMatch(configurationDto.OnlineCheckMatch);

            // A raw value that is set but does not parse is warned about. Any axis that did parse
            // is still applied.
            if ((configurationDto.OnlineCheckMechanisms != null && mechanisms == null) ||
                (configurationDto.OnlineCheckMatch != null && match == null))
            {
                _logger.LogWarning("MonitorOnlineCheckResolver.Build - display [{displayName}] has an unknown online check [{mechanisms}] / [{match}], the invalid part uses the operator setting",
                    configurationDto.DisplayName, configurationDto.OnlineCheckMechanisms, configurationDto.OnlineCheckMatch);
            }

            // Ignore if both parse to null
            if (mechanisms == null && match == null)
                continue;

            // Same suffix rule as the DEM lookup: text after the last '-', or the whole name.
            // BuildMonitorName then turns it into the monitor name form that Resolve is called
            // with.
            var monitorName = configurationDto.DisplayName[(configurationDto.DisplayName.LastIndexOf('-') + 1)..];
            // The indexer overwrites, so when two displays map to the same key the later one wins
            // and no duplicate-key exception is thrown.
            byMonitor[MonitorOnlineChecks.Key(configurationDto.VehicleId, OpenWispStatusMapper.BuildMonitorName(monitorName))] = (mechanisms, match);
        }

        return new MonitorOnlineChecks(byMonitor);
    }
}

/// <summary>
/// The per-monitor override of the online-check policy. A <c>null</c> axis is unset: the operator default fallback provides a value.
/// </summary>
public sealed class MonitorOnlineChecks
{
    /// <summary>
    /// Empty map: every Resolve returns its fallback unchanged.
    /// </summary>
    public static readonly MonitorOnlineChecks None = new(new Dictionary<(string, string), (OnlineCheckMechanism?, OnlineCheckMatch?)>());

    private readonly IReadOnlyDictionary<(string VehicleNo, string MonitorName), (OnlineCheckMechanism? Mechanism, OnlineCheckMatch? Match)> _byMonitor;

    public MonitorOnlineChecks(IReadOnlyDictionary<(string VehicleNo, string MonitorName), (OnlineCheckMechanism? Mechanism, OnlineCheckMatch? Match)> byMonitor)
    {
        _byMonitor = byMonitor;
    }

    /// <summary>
    /// The vehicle number is trimmed but keeps its case, while the monitor name is also lowercased.
    /// Only monitor-name case is ignored in lookups, and a null argument throws.
    /// </summary>
    public static (string VehicleNo, string MonitorName) Key(string vehicleNo, string monitorName) =>
        (vehicleNo.Trim(), monitorName.Trim().ToLowerInvariant());

    /// <summary>
    /// Resolves the effective policy for one monitor: the display's own axes where set, and the operator
    /// <paramref name="fallback"/> for unset axis (or monitor with no policy).
    /// </summary>
    public OnlineCheck Resolve(string vehicleNo, string monitorName, OnlineCheck fallback)
    {
        if (!_byMonitor.TryGetValue(Key(vehicleNo, monitorName), out var policy))
            return fallback;

        // Each axis falls back on its own. Example: a policy with a Mechanism and a null Match
        // yields that mechanism with fallback.Match.
        return new OnlineCheck(policy.Mechanism ?? fallback.Mechanisms, policy.Match ?? fallback.Match);
    }
}
