// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the import of the static feed.
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Interfaces;

namespace Prireto.Integration.GTFS.DataAccess.Tasks;

/// <summary>Downloads the static feed (<see cref="GTFSServicesSettings.StaticFeedUrl"/>), stores it in place of the
/// stored one and loads it into the static store.</summary>
public class ImportStaticGTFSTask
{
    private readonly IGTFSServices _gtfsServices;
    private readonly IGtfsStaticStore _staticStore;
    private readonly IGtfsStaticImporter _staticImporter;
    private readonly IGTFSServicesSettingsProvider _settingsProvider;
    private readonly ILogger<ImportStaticGTFSTask> _logger;

    public ImportStaticGTFSTask(IGTFSServices gtfsServices, IGtfsStaticStore staticStore, IGtfsStaticImporter staticImporter,
        IGTFSServicesSettingsProvider settingsProvider, ILoggerFactory loggerFactory)
    {
        _gtfsServices = gtfsServices;
        _staticStore = staticStore;
        _staticImporter = staticImporter;
        _settingsProvider = settingsProvider;
        _logger = loggerFactory.CreateLogger<ImportStaticGTFSTask>();
    }

    /// <summary>With a <paramref name="feedInfoTag"/> (the notified feed_version), a feed of another version is not imported.</summary>
    public async Task<Response<bool>> ExecuteAsync(IReadOnlyList<LexiconRule> rules, string? feedInfoTag, bool hasNdovInfo)
    {
        var url = _settingsProvider.Get().StaticFeedUrl;
        try
        {
            using var zip = new MemoryStream(await _gtfsServices.DownloadAsync(url));
            var feed = GtfsFeed.Read(zip);
            if (feedInfoTag is not null && feed.Version != feedInfoTag)
            {
                return Response<bool>.Error($"The static feed at {url} is version '{feed.Version}', not '{feedInfoTag}'", nameof(ImportStaticGTFSTask));
            }

            await _staticImporter.ImportAsync(feed);
            await _staticStore.RefreshAsync(rules, hasNdovInfo);
            _logger.LogInformation("Imported the static feed {version} from {url}", feed.Version, url);
            return Response<bool>.Success(true, method: nameof(ImportStaticGTFSTask));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Importing the static feed from {url} failed: [{errorMessage}]", url, ex.Message);
            return Response<bool>.Error(ex.Message, nameof(ImportStaticGTFSTask));
        }
    }
}
