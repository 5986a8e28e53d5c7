// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the services of the import and cleanup tasks.
// The services layer hands them to the tasks and calls none of their members.
namespace Prireto.Integration.GTFS.DataAccess.Interfaces;

public interface IGtfsStaticImporter
{
}

public interface IGTFSRealTimeDataWriteServices
{
}

public interface IGtfsRealtimeStateWriter
{
}

public interface IGTFSDataCleanupServices
{
}
