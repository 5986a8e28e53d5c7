/*
 * A mutable record of one train: its identity and trip, the addresses of its R1 and R5 units, the
 * online and offline times of its two VCGs, and nested lists of monitors and consist vehicles.
 */
namespace Prireto.Evnolia.Services.API.Domain.Asset;

/// <summary>A light rail train: its master vehicle, its trip and the vehicles of its consist.</summary>
public class Train
{
    public int TrainId { get; set; }
    public long TripId { get; set; }
    public string TrainCategory { get; set; } = string.Empty;
    public string VehicleNo { get; set; } = string.Empty;
    public string FleetId { get; set; } = string.Empty;
    public string? LicensePlate { get; set; }
    public int AssetTypeId { get; set; }
    public string? Concession { get; set; }
    public string? Type { get; set; }
    /// <summary>
    /// Nullable, so a train can exist without a configuration.
    /// </summary>
    public int? ConfigId { get; set; }
    public string? R5IPAddress { get; set; }
    public string R1IPAddress { get; set; } = string.Empty;
    public DateTime? LastVcg1Online { get; set; }
    public DateTime? LastVcg2Online { get; set; }
    public DateTime? LastVcg1Offline { get; set; }
    public DateTime? LastVcg2Offline { get; set; }
    public string GtfsStatus { get; set; } = string.Empty;
    public IList<MonitorInfo> MonitorInfos { get; set; } = [];
    /// <summary>
    /// Starts as an empty list, so it is non-null unless a caller assigns null.
    /// </summary>
    public IList<Vehicle> Consist { get; set; } = [];
}
