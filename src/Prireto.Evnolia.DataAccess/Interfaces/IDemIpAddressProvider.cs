namespace Prireto.Evnolia.DataAccess.Interfaces;

/// <summary>The cached IP addresses of the DEMs (displays).</summary>
public interface IDemIpAddressProvider
{
    /// <summary>
    /// The cached IP address of each DEM, keyed by a string.
    /// </summary>
    Task<IDictionary<string, string>> GetIpAddressesAsync();
}
