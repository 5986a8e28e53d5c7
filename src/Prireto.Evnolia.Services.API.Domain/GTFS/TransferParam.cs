namespace Prireto.Evnolia.Services.API.Domain.GTFS;

/// <summary>A vehicle whose next stop has connections to other agencies.</summary>
public record TransferParam(string VehicleLabel, string RouteId, string StopId, TimeSpan ArrivalTime);
