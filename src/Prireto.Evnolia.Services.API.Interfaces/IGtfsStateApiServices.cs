/*
 * Contract for loading GTFS realtime state records for a list of vehicle ids.
 */
using Prireto.Integration.GTFS.Domain.API;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IGtfsStateApiServices
{
    Task<IList<GtfsRtState>> LoadGtfsRtStateAsync(IList<string> vehicleIds);
}
