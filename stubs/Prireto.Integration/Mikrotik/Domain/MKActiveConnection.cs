// Stand-in for the maker's library Prireto.Integration.Mikrotik (not served by any registry): one active PPP connection of the router.
namespace Prireto.Integration.Mikrotik.Domain;

public class MKActiveConnection
{
    /// <summary>The PPP user, e.g. "mnpx1234_1" (vehicle number, device number).</summary>
    public string Name { get; set; } = string.Empty;
}
