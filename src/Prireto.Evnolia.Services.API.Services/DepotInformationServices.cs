/*
 * Answers whether a coordinate lies inside a depot, picking a fence set by the operator key. That
 * key is read once from settings at construction. Any operator key without fences makes every
 * point count as outside a depot.
 */
using Prireto.Common.DataAccess.Domain;
using Prireto.Integration.GTFS.Interfaces;
using Prireto.Integration.GTFS.Utils;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services;

public class DepotInformationServices : IDepotInformationServices
{
    private readonly ILogger<DepotInformationServices> _logger;
    private readonly OperatorInfoSettings _settings;

    public DepotInformationServices(IOperatorInfoSettingsProvider operatorInfoSettingsProvider,
        ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<DepotInformationServices>();
        _settings = operatorInfoSettingsProvider.Get();
    }
    private string OperatorKey => _settings.Key;

    public bool IsInDepot(MTGeoCoordinate point)
    {
        var depotFences = GetDepotFences(OperatorKey);
        if (depotFences is null)
        {
            return false;
        }
        return depotFences.IsInDepot(point);
    }
    
    
    /// <summary>
    /// Matching ignores case, so "via" and "Via" pick the same fences. A new fences object is built
    /// on each call.
    /// </summary>
    private IDepotFences? GetDepotFences(string operatorKey)
    {
        if (string.Compare(operatorKey, "VIA", StringComparison.InvariantCultureIgnoreCase) == 0)
        {
            return new ViaDepotFences();
        }

        if (string.Compare(operatorKey, "KCM", StringComparison.InvariantCultureIgnoreCase) == 0)
        {
            return new KcmDepotFences();
        }

        return null;
    }

    public bool IsInDepot(double latitude, double longitude)
    {
        // Builds a coordinate from the raw values, passing an empty string as the third argument,
        // and reuses the point overload.
        var point = new MTGeoCoordinate(latitude, longitude, "");
        return IsInDepot(point);
    }
}
