// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): whether a point lies in an operator's depot.
using Prireto.Common.DataAccess.Domain;

namespace Prireto.Integration.GTFS.Interfaces;

public interface IDepotFences
{
    bool IsInDepot(MTGeoCoordinate point);
}
