namespace Prireto.Evnolia.DataAccess.Domain.Asset;

/// <summary>A stored UICC (SIM) property of a device (R5 or R1) of a vehicle.</summary>
public class UiccPropertyDto
{
    public int Id { get; set; }
    public string VehicleId { get; set; } = string.Empty;
    public string DeviceType { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Label { get; set; }
    public string? Value { get; set; }
}
