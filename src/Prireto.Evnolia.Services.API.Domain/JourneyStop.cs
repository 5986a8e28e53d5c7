/*
 * One stop of a journey: its coordinate and kind, an optional travel time and reference sequence,
 * a delay, and the GTFS-RT modifications that touch it.
 */
using Prireto.Common.DataAccess.Domain;
using TransitRealtime;

namespace Prireto.Evnolia.Services.API.Domain;

public class JourneyStop
{
    public MTGeoCoordinate Stop { get; set; } = null!;
    public JourneyStopKind Kind { get; set; }
    public int? TravelTimeToStop { get; set; }
    public int? ReferenceStopSequence { get; set; }
    public int PropagatedDelay { get; set; }
    public IList<Modification> Modifications { get; set; } = [];
}
