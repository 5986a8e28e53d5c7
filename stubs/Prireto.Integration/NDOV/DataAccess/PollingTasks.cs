// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): the KV6 poller's health and the
// KV8 pass times and KV15 messages pollers. AddNdovServices registers them as singletons; nothing in the services layer
// reads what they would fill, so they stand here without members. The KV6 poller itself, which fills
// ndov.vehicle_messages, is PollingKv6Task.cs.
namespace Prireto.Integration.NDOV.DataAccess;

public class PollingKv6TaskHealth
{
}

public class PollingKv8PassTimesTask
{
}

public class PollingKv15Task
{
}
