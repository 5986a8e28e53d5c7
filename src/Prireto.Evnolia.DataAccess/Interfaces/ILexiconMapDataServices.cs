/*
 * Imports lexicon rules from an async stream, lists them by type or filter, and reads or partly
 * updates one rule by id.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Public;

namespace Prireto.Evnolia.DataAccess.Interfaces;

public interface ILexiconMapDataServices
{
    Task<Response<bool>> ImportAsync(IAsyncEnumerable<LexiconMap> lexiconMaps);
    Task<IList<LexiconMap>> LoadAllByTypeAsync(string type);
    Task<IList<LexiconMap>> LoadAllAsync(LexiconMapFilter? filters = null);
    Task<LexiconMap?> GetByIdAsync(long id);
    Task<Response<LexiconMap>> UpdateAsync(long id, LexiconMapUpdate source);
}
