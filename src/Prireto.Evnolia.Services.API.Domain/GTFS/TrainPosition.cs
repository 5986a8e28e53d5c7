namespace Prireto.Evnolia.Services.API.Domain.GTFS;

/// <summary>The position of a tram, with the light rail vehicles of its consist.</summary>
public class TrainPosition
{
    public string VehicleLabel { get; set; } = string.Empty;
    public IList<string> ConsistLrv { get; set; } = [];
}
