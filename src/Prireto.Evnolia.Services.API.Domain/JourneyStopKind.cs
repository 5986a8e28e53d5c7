namespace Prireto.Evnolia.Services.API.Domain;

/// <summary>How a stop of a modified journey relates to the static schedule.</summary>
public enum JourneyStopKind
{
    Static,
    Actual,
    Replaced,
    Detour,
    ReplacementStop,
    Replacement,
    Added
}
