/*
 * Contract for a frozen map of modified journeys keyed by trip id, renewed by Refresh.
 */
using System.Collections.Frozen;
using Prireto.Evnolia.Services.API.Domain;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IModifiedJourneyStore
{
    FrozenDictionary<string, ModifiedJourney> JourneysByTripId { get; }

    void Refresh();
}
