namespace Prireto.Evnolia.Services.API.Domain.Dashboard.Vehicle;

/// <summary>The UICC (SIM) properties read from a device of a vehicle.</summary>
public record VehicleUiccUpsert(string VehicleNo, string DeviceType, List<UiccPropertyValue> Properties);

public record UiccPropertyValue(string Name, string Label, string? Value);
