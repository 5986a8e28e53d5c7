namespace Prireto.Evnolia.Domain.Cctv;

/// <summary>The recordings found on a vehicle.</summary>
public class Recording
{
    public string Type { get; set; } = string.Empty;
    public IList<string> List { get; set; } = [];
}

/// <summary>A vehicle and a period to list recordings for.</summary>
public class RecordingModel
{
    public string VehicleId { get; set; } = string.Empty;
    public DateTime BeginDate { get; set; }
    public DateTime EndDate { get; set; }
}

/// <summary>A recording file name with what its name tells.</summary>
public class VehicleRecording
{
    public string Recording { get; set; } = string.Empty;
    public int VehicleId { get; set; }
    public string CamId { get; set; } = string.Empty;
    public DateTime RecordingDate { get; set; }
}
