/*
 * These are combinable source flags, with All being 7. OnlineCheckMatch picks any or all.
 */
namespace Prireto.Evnolia.Domain.Enumerations;

[Flags]
public enum OnlineCheckMechanism
{
    None = 0,
    Mqtt = 1,
    Vpn = 2,
    OpenWisp = 4,
    All = Mqtt | Vpn | OpenWisp
}

public enum OnlineCheckMatch
{
    Any,
    All
}
