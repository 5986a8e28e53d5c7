/*
 * Contract to test whether a coordinate, or a latitude and longitude, lies in a depot.
 */
using Prireto.Common.DataAccess.Domain;

namespace Prireto.Evnolia.Services.API.Interfaces.Vehicle;

public interface IDepotInformationServices
{
    bool IsInDepot(MTGeoCoordinate point);
    bool IsInDepot(double latitude, double longitude);
}
