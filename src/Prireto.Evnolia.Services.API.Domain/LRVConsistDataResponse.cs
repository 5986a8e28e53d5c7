namespace Prireto.Evnolia.Services.API.Domain;

/// <summary>A consist as the LRV manager reports it, keyed by vehicle id.</summary>
public class LRVConsistDataResponse
{
    public string VehicleId { get; set; } = string.Empty;
    public string TripId { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string MasterLRV { get; set; } = string.Empty;
    public string TrainNumber { get; set; } = string.Empty;
    public IList<string>? OrderedConsist { get; set; }
}
