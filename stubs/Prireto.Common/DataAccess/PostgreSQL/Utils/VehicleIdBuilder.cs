// Stand-in for the maker's library Prireto.Common.DataAccess.PostgreSQL (not served by any registry): the display name of a vehicle,
// built from its operator, number and type as "OPERATOR-TYPE-NUMBER" (e.g. "VIA-BUS-1234"); parts that are empty are left out.
namespace Prireto.Common.DataAccess.PostgreSQL.Utils;

public static class VehicleIdBuilder
{
    public static string BuildVehicleName(string operatorKey, string vehicleNo, string vehicleType) =>
        string.Join("-", new[] { operatorKey, vehicleType, vehicleNo }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part.Trim().ToUpperInvariant()));

    public static string BuildVehicleName(string operatorKey, long vehicleNo, string vehicleType) =>
        BuildVehicleName(operatorKey, vehicleNo.ToString(System.Globalization.CultureInfo.InvariantCulture), vehicleType);
}
