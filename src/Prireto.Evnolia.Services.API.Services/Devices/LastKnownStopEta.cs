/*
 * Last observed arrival and departure of a stop, and whether it has passed.
 */
namespace Prireto.Evnolia.Services.API.Services.Devices;

public readonly record struct LastKnownStopEta(
    DateTimeOffset? Arrival,
    DateTimeOffset? Departure,
    DateTimeOffset ObservedAtUtc,
    bool HasPassed);
