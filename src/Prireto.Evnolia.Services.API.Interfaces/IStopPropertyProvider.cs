/*
 * Contract for stop properties: reading one stop's ObjectProperty list, returning stops of an
 * IStopWithProperties type through a load function or a given list, and refreshing.
 */
using Prireto.Common.DataAccess.Domain;
using Prireto.Common.DataAccess.Interfaces;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IStopPropertyProvider
{
    Task<IReadOnlyList<ObjectProperty>> GetByStopIdAsync(string stopId);
    Task<IList<T>> GetStopsAsync<T>(Func<Task<IList<T>>> loadStopsFunc, IList<T> stops = null)
        where T : class, IStopWithProperties;
    Task RefreshAsync();
}
