// Stand-in for the maker's library Prireto.Onboarding (not served by any registry): which asset types a query returns (null or empty: any).
namespace Prireto.Onboarding.DataAccess.Domain;

public record AssetTypeFilter(string? Name, string? Concession, string? Class, string? Type, string? VehicleNumber);
