// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the feed services and their settings.
using Prireto.Integration.GTFS.Domain;

namespace Prireto.Integration.GTFS.Interfaces;

/// <summary>Downloads the feeds; the services layer hands it to the import tasks and calls none of its members.</summary>
public interface IGTFSServices
{
}

public interface IGTFSServicesSettingsProvider
{
    GTFSServicesSettings Get();
}
