namespace Prireto.Evnolia.DataAccess.Interfaces;

/// <summary>The cached asset types, by vehicle number (from the fleet ids and vehicle number ranges of each type).</summary>
public interface IAssetTypeProvider
{
    string GetAssetTypeName(string vehicleNo);
    int GetAssetTypeId(string vehicleNo);
    Task RefreshAsync();
}
