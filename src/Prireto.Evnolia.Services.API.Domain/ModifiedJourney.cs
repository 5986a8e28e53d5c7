namespace Prireto.Evnolia.Services.API.Domain;

/// <summary>A trip changed by GTFS-RT trip modifications, with its stops after the modifications.</summary>
public class ModifiedJourney
{
    public IReadOnlyList<JourneyStop> Stops { get; set; } = [];
}
