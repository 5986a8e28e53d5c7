/*
 * Looks up a base address by serial number, and software products; single lookups may return null.
 */
using Prireto.Evnolia.Domain.Config;

namespace Prireto.Evnolia.DataAccess.Interfaces;

public interface IEvnoliaConfigDataServices
{
    string? GetBaseAddressBySerialNo(string serialNo);
    IList<SoftwareProduct> LoadSoftwareProducts();
    SoftwareProduct? LoadSoftwareProductByProductNo(string productNo);
}
