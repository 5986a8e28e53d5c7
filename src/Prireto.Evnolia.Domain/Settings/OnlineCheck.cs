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

    /// <summary>
    /// Whether a device is online: the results of the checked mechanisms, any or all of them true.
    /// False when no mechanism is checked.
    /// </summary>
    public bool IsOnline(bool isOnlineMqtt, bool isOnlineVpn, bool isOnlineOpenWisp)
    {
        var results = new List<bool>(3);
        if (Mechanisms.HasFlag(OnlineCheckMechanism.Mqtt)) results.Add(isOnlineMqtt);
        if (Mechanisms.HasFlag(OnlineCheckMechanism.Vpn)) results.Add(isOnlineVpn);
        if (Mechanisms.HasFlag(OnlineCheckMechanism.OpenWisp)) results.Add(isOnlineOpenWisp);

        if (results.Count == 0)
        {
            return false;
        }

        return Match == OnlineCheckMatch.All ? results.All(x => x) : results.Any(x => x);
    }

    /// <summary>
    /// When a device was last seen online by the checked mechanisms: MQTT by its last heartbeat, a VPN tunnel
    /// that is up now, OpenWisp at its last check when it reported the device online. With
    /// <see cref="OnlineCheckMatch.Any"/> the latest of these, with <see cref="OnlineCheckMatch.All"/> the earliest
    /// (and nothing when one of them never saw the device); the stored last online time is kept when later.
    /// </summary>
    public DateTime? LastOnline(bool isOnlineVpn, bool isOnlineOpenWisp, DateTime nowUtc, DateTime? storedLastOnline,
        DateTime? lastHeartbeat, DateTime? openWispLastCheckedUtc)
    {
        var seen = new List<DateTime?>(3);
        if (Mechanisms.HasFlag(OnlineCheckMechanism.Mqtt)) seen.Add(lastHeartbeat);
        if (Mechanisms.HasFlag(OnlineCheckMechanism.Vpn)) seen.Add(isOnlineVpn ? nowUtc : null);
        if (Mechanisms.HasFlag(OnlineCheckMechanism.OpenWisp)) seen.Add(isOnlineOpenWisp ? openWispLastCheckedUtc ?? nowUtc : null);

        DateTime? fromMechanisms = null;
        if (seen.Count > 0)
        {
            fromMechanisms = Match == OnlineCheckMatch.All
                ? seen.All(x => x.HasValue) ? seen.Min() : null
                : seen.Max();
        }

        if (storedLastOnline is null)
        {
            return fromMechanisms;
        }

        return fromMechanisms is null || storedLastOnline > fromMechanisms ? storedLastOnline : fromMechanisms;
    }
}
