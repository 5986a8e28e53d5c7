// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): the outcome of a ping.
namespace Prireto.Common.Network.Domain;

public class PingResult
{
    /// <summary>The host answered within the timeout.</summary>
    public bool Online { get; set; }
}
