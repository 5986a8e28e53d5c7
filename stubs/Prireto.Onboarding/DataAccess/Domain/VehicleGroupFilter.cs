// Stand-in for the maker's library Prireto.Onboarding (not served by any registry): which vehicle groups a query returns (null or empty: any).
namespace Prireto.Onboarding.DataAccess.Domain;

public record VehicleGroupFilter(string? Name, string? Description);
