// Stand-in for the maker's library Prireto.Common.DataAccess (not served by any registry): a stop that carries its object properties.
using Prireto.Common.DataAccess.Domain;

namespace Prireto.Common.DataAccess.Interfaces;

public interface IStopWithProperties
{
    string StopId { get; }
    IList<ObjectProperty> Properties { get; set; }
}
