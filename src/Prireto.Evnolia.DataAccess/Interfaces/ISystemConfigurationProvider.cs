namespace Prireto.Evnolia.DataAccess.Interfaces;

/// <summary>The cached system configurations: the quantity of each product type per configuration.</summary>
public interface ISystemConfigurationProvider
{
    int GetTotalProducts(int configId, int productTypeId);
}
