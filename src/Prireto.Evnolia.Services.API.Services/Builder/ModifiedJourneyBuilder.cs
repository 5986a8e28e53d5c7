/*
 * Turns realtime trip modifications into complete journeys by combining them with static GTFS
 * stops and realtime shapes. Build walks every trip update that references a modified trip and
 * looks up, in turn, its modification set, the static trip, its trip info, the selected-trip entry
 * holding the affected trip id, and that entry's realtime shape; any failed lookup skips the
 * update. BuildStops orders the trip's static stops by sequence, then applies each modification in
 * order to that one shared list. ApplyModification resolves the affected span through ResolveStop,
 * marks it Replaced, inserts stops from BuildReplacementStops after it, and shifts the propagated
 * delay onto every later stop.
 */
using Prireto.Common.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Domain;
using TransitRealtime;

namespace Prireto.Evnolia.Services.API.Services.Builder;

/// <summary>
/// Classe wat een ModifiedJourney object vult met alle nodige informatie van een gewijzigde dienstregelingen. Deze builder combineert de statische GTFS data met de real-time updates om een complete view van de gewijzigde dienstregelingen te creëren
/// </summary>
public static class ModifiedJourneyBuilder
{
  public static IReadOnlyList<ModifiedJourney> Build(
    IGtfsRealtimeStateReader realtimeStore,
    IGtfsStaticStore staticStore)
  {
    var result = new List<ModifiedJourney>();
  
    foreach (var tripUpdate in realtimeStore.TripUpdatesByTrip.Values)
    {
      var modification = tripUpdate.ModifiedTrip;
  
      if (modification is null)
        continue;
  
      if (!realtimeStore.TripModifications.TryGetValue(
            modification.ModificationsId,
            out var tripModifications))
      {
        continue;
      }
  
      if (!staticStore.TripsById.TryGetValue(
            modification.AffectedTripId,
            out var trip))
      {
        continue;
      }
  
      if (!staticStore.TripInfoByTripPk.TryGetValue(
            trip.TripPk,
            out var tripInfo))
      {
        continue;
      }
  
      // The first selected-trip entry listing the affected trip id supplies the ShapeId used for
      // the realtime shape lookup.
      var selectedTrip = tripModifications.SelectedTrips
        .FirstOrDefault(x =>
          x.TripIds.Contains(modification.AffectedTripId));
  
      if (selectedTrip is null)
        continue;
  
      if (!realtimeStore.Shapes.TryGetValue(
            selectedTrip.ShapeId,
            out var shape))
      {
        continue;
      }
  
      var stops = BuildStops(
        staticStore,
        realtimeStore,
        tripInfo,
        tripModifications);
  
      result.Add(new ModifiedJourney
      {
        TripInfo = tripInfo,
        TripModifications = tripModifications,
        Stops = stops,
        Shapes = shape
      });
    }
  
    return result;
  }
  
  private static IReadOnlyList<JourneyStop> BuildStops(
    IGtfsStaticStore staticStore,
    IGtfsRealtimeStateReader realtimeStore,
    Integration.GTFS.DataAccess.Domain.TripInfo tripInfo,
    TripModifications tripModifications)
  {
    // Unlike the TryGetValue lookups in Build, this indexes directly, so the trip's key is
    // expected to be present.
    var staticStops = staticStore.StopInfoByTripPk[tripInfo.Trip.TripPk];
  
    // Sorting by StopSequence makes list position follow sequence order, which ApplyModification
    // relies on when it treats the indexes from start to end as one contiguous span.
    var stops = staticStops
      .OrderBy(x => x.StopSequence)
      .Select(x =>
      {
        var stop = staticStore.StopsByPk[x.StopPk];
  
        return new JourneyStop
        {
          Stop = new MTGeoCoordinate(
            stop.Id,
            x.StopSequence,
            stop.Latitude,
            stop.Longitude
        ),
          Kind = JourneyStopKind.Static
        };
      })
      .ToList();
  
    // apply modifications
    foreach (var modification in tripModifications.Modifications)
    {
      // Each modification works on the list left by the previous one, so later selectors can
      // resolve to replacement stops inserted earlier, and delays add up.
      ApplyModification(
        staticStore,
        realtimeStore,
        stops,
        modification);
    }
  
    return stops;
  }
  
  private static void ApplyModification(
    IGtfsStaticStore staticStore,
    IGtfsRealtimeStateReader realtimeStore,
    List<JourneyStop> stops,
    Modification modification)
  {
    // Without a resolvable start stop, the modification is dropped entirely, including its
    // propagated delay.
    var start = ResolveStop(stops, modification.StartStopSelector);
  
    if (start is null)
      return;
  
    var end = ResolveStop(
      stops,
      modification.EndStopSelector);
  
    var startIndex = stops.IndexOf(start);
    // With no end selector, or no match for it, only the start stop is marked as replaced.
    var endIndex = end != null ? stops.IndexOf(end) : startIndex;
  
    // mark replaced stops
    for (var i = startIndex; i <= endIndex; i++)
    {
      stops[i].Modifications.Add(modification);
      stops[i].Kind = JourneyStopKind.Replaced;
    }
  
    // Replacement stops go right after the replaced span; for example, with start at index 1 and
    // end at index 3, they are inserted at index 4.
    var insertIndex = Math.Min(endIndex + 1, stops.Count);
    var countBeforeInsert = stops.Count;
    
   // insert replacement stops
    if (modification.ReplacementStops.Count > 0)
    {
      // The reference is one below the start's sequence, except that sequence 1 stays 1; for
      // example, a start at sequence 4 gives 3.
      var referenceStopSequence = start.Stop.Sequence == 1 ? 1: start.Stop.Sequence - 1; 
      var endStopSequence = stops[endIndex].Stop.Sequence;
      
      var replacementStops = BuildReplacementStops(
        staticStore,
        realtimeStore,
        modification,
        referenceStopSequence, 
        endStopSequence);
  
      stops.InsertRange(insertIndex, replacementStops);
    }
  
    // This skips past the inserted block; for example, inserting 2 stops at index 4 starts the
    // delay at index 6, so neither replaced nor replacement stops receive it.
    var afterModificationIndex = insertIndex + stops.Count - countBeforeInsert;
    
    for (var i = afterModificationIndex; i < stops.Count; i++)
    {
      stops[i].PropagatedDelay += modification.PropagatedModificationDelay;
    }
  }
  
  private static List<JourneyStop> BuildReplacementStops(
    IGtfsStaticStore staticStore,
    IGtfsRealtimeStateReader realtimeStore,
    Modification modification,
    int referenceStopSequence, int endStopSequence
    )
  {
    var result = new List<JourneyStop>(
      modification.ReplacementStops.Count);
  
    // The counter advances before the HasStopId check, so skipped entries still use up a sequence
    // step.
    var counter = 0;
    
    foreach (var stop in modification.ReplacementStops)
    {
      counter++;
      if (!stop.HasStopId)
        continue;
  
      // Static stops take precedence; the realtime store is consulted only when the id is not
      // static.
      if (staticStore.StopsById.TryGetValue(
            stop.StopId,
            out var dto)
          || realtimeStore.Stops.TryGetValue(
            stop.StopId,
            out dto))
      {
        // With a reference of 3 and an end of 6, the sequences are 4, 5 and 6, and any further
        // stops stay capped at 6.
        var stopSequence = Math.Min(referenceStopSequence + counter, endStopSequence);
        result.Add(new JourneyStop
        {
          Stop = new MTGeoCoordinate(
            stop.StopId,
            stopSequence,
            dto.Latitude,
            dto.Longitude),
          Kind = JourneyStopKind.ReplacementStop,
          Modifications = [modification],
          TravelTimeToStop = stop.TravelTimeToStop,
          ReferenceStopSequence = referenceStopSequence
        });
      }
    }
  
    return result;
  }
  
  /// <summary>
  /// A sequence selector wins over an id selector, and the first matching stop is returned.
  /// </summary>
  private static JourneyStop? ResolveStop(
    IList<JourneyStop> stops,
    StopSelector? selector)
  {
    if (selector is null)
      return null;
  
    if (selector.HasStopSequence)
    {
      return stops.FirstOrDefault(
        x => x.Stop.Sequence == selector.StopSequence);
    }
  
    if (selector.HasStopId)
    {
      return stops.FirstOrDefault(
        x => x.Stop.Id == selector.StopId);
    }
  
    return null;
  }
}
