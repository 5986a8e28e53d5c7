// Stand-in for the maker's library Prireto.Integration.Router (not served by any registry): whether the router of a bus is online.
namespace Prireto.Integration.Router.Domain;

public class RouterOnlineStatus
{
    public string BusId { get; set; } = string.Empty;
    public bool IsOnline { get; set; }
}
