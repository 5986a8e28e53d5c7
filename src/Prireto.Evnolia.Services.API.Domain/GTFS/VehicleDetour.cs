namespace Prireto.Evnolia.Services.API.Domain.GTFS;

/// <summary>A vehicle on a detour, with its number of skipped and replacement stops.</summary>
public record VehicleDetour(string VehicleLabel, bool HasReplacementStops, int TotalDetours, int TotalReplacements);
