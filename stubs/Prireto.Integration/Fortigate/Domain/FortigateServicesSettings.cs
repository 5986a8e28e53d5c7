// Stand-in for the maker's library Prireto.Integration.Fortigate (not served by any registry): where the FortiGate's REST API answers.
namespace Prireto.Integration.Fortigate.Domain;

public class FortigateServicesSettings
{
    public string BaseUrl { get; set; } = string.Empty;
}
