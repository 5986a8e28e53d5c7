namespace Prireto.Evnolia.Services.API.Services;

/// <summary>
/// Intermediary model for data transfer via the hash, containing only the required properties.
/// </summary>
internal sealed record AvmsHashModel(
    string? TripId,
    string? TripHeadsign,
    string? RouteLongName,
    string? RouteDescription,
    string? RouteShortName,
    string? RouteShortcut,
    int StopSequence,
    string? StopName,
    int? RemainingMinutes);
