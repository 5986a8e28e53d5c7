/*
 * Keeps a snapshot of modified journeys keyed by trip id, rebuilt from the GTFS realtime and
 * static stores each time Refresh runs. The snapshot starts empty, so readers see no journeys
 * until the first Refresh. Each Refresh replaces the whole dictionary rather than editing it.
 */
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.Builder;
using System.Collections.Frozen;

namespace Prireto.Evnolia.Services.API.Services
{
    public class ModifiedJourneyStore : IModifiedJourneyStore
    {
        private readonly IGtfsRealtimeStateReader _realtimeStore;
        private readonly IGtfsStaticStore _staticStore;

        /// <summary>
        /// Only ever replaced through Volatile.Write and never mutated in place, so any read
        /// returns a complete snapshot.
        /// </summary>
        private FrozenDictionary<string, ModifiedJourney> _journeys;

        public ModifiedJourneyStore(
            IGtfsRealtimeStateReader realtimeStore,
            IGtfsStaticStore staticStore)
        {
            _realtimeStore = realtimeStore;
            _staticStore = staticStore;

            _journeys = FrozenDictionary<string, ModifiedJourney>.Empty;
        }

        /// <summary>
        /// A caller holding the returned dictionary keeps that snapshot even after a later Refresh
        /// swaps in a new one.
        /// </summary>
        public FrozenDictionary<string, ModifiedJourney> JourneysByTripId => Volatile.Read(ref _journeys);

        public void Refresh()
        {
            var merged = ModifiedJourneyBuilder.Build(_realtimeStore, _staticStore);

            // Atomic swap. Readers using JourneysByTripId will get either old or new instance — never partial.
            Volatile.Write(ref _journeys, merged.ToFrozenDictionary(x => x.TripInfo.Trip.Id));
        }
    }
}
