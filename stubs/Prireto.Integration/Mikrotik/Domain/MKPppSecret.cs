// Stand-in for the maker's library Prireto.Integration.Mikrotik (not served by any registry): one PPP account of the router.
namespace Prireto.Integration.Mikrotik.Domain;

public class MKPppSecret
{
    public string Name { get; set; } = string.Empty;
}
