// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): the pollers of the NDOV realtime feeds.
// AddNdovServices registers them (KV6 vehicle messages and their health, KV8 pass times, KV15 messages) as singletons;
// nothing in the services layer resolves or starts them, so they stand here without members. The KV6 poller is what
// fills ndov.vehicle_messages, which the read and state services read.
namespace Prireto.Integration.NDOV.DataAccess;

public class PollingKv6Task
{
}

public class PollingKv6TaskHealth
{
}

public class PollingKv8PassTimesTask
{
}

public class PollingKv15Task
{
}
