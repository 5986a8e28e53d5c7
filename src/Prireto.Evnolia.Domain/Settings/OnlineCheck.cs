using Prireto.Evnolia.Domain.Enumerations;

namespace Prireto.Evnolia.Domain.Settings;

/// <summary>
/// Which sources tell that a device is online, and whether any or all of them must agree.
/// </summary>
public record OnlineCheck(OnlineCheckMechanism Mechanisms, OnlineCheckMatch Match)
{
    /// <summary>Parses "Mqtt", "Vpn", "OpenWisp" or "All", combined as "Mqtt,Vpn"; null when empty or unknown.</summary>
    public static OnlineCheckMechanism? ParseMechanisms(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        OnlineCheckMechanism result = OnlineCheckMechanism.None;
        foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!Enum.TryParse<OnlineCheckMechanism>(part, true, out var mechanism) || mechanism == OnlineCheckMechanism.None
                || int.TryParse(part, out _))
            {
                return null;
            }

            result |= mechanism;
        }

        return result;
    }

    /// <summary>Parses "Any" or "All"; null when empty or unknown.</summary>
    public static OnlineCheckMatch? ParseMatch(string? value) =>
        Enum.TryParse<OnlineCheckMatch>(value?.Trim(), true, out var match) && Enum.IsDefined(match) ? match : null;
}
