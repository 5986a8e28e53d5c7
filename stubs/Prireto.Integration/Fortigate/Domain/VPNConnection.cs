// Stand-in for the maker's library Prireto.Integration.Fortigate (not served by any registry): one active SSL-VPN tunnel of the FortiGate.
namespace Prireto.Integration.Fortigate.Domain;

public class VPNConnection
{
    public string Name { get; set; } = string.Empty;
    public string Comments { get; set; } = string.Empty;

    /// <summary>When the tunnel came up, in seconds since the Unix epoch.</summary>
    public long CreationTime { get; set; }

    /// <summary>The tunnel's user name as "OPERATOR-VEHICLENO-DEVICENO", e.g. "VIA-1234-1".</summary>
    public string NormalizedUser { get; set; } = string.Empty;
    public long Incoming_bytes { get; set; }
    public long Outgoing_bytes { get; set; }

    /// <summary>"up" while the tunnel carries traffic.</summary>
    public string ProxyStatus { get; set; } = string.Empty;

    /// <summary>Seconds until the tunnel expires.</summary>
    public long ProxyExpire { get; set; }

    /// <summary>The address assigned to the far end of the tunnel.</summary>
    public string ProxyDestSubNet { get; set; } = string.Empty;

    public string ToStringWithIP() =>
        $"Name=[{Name}] User=[{NormalizedUser}] Address=[{ProxyDestSubNet}] Status=[{ProxyStatus}]";
}
