/*
 * Contract for lexicon map entries. Imports read a stream, for one LexiconMapType or any, and
 * return row errors. Exports produce a stream by type or filter, of the last result, or of stop
 * names. Entries can also be loaded, fetched by long id and updated. Language parameters default
 * to "en".
 */
using Prireto.Common.Core;
using Prireto.Common.Core.Utils;
using Prireto.Evnolia.DataAccess.Domain.Public;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface ILexiconMapServices
{
    Task<Response<IList<RowError>>> ImportAsync(LexiconMapType type, Stream stream, string lang = "en");
    Task<Response<IList<RowError>>> ImportAsync(Stream stream, string lang = "en");
    Task<Response<Stream>> ExportAsync(LexiconMapType type, string lang = "en");
    Task<Response<Stream>> ExportAsync(LexiconMapFilter filters, string lang = "en");
    Task<Response<Stream>> DownloadLastResultAsync(string lang = "en");
    Task<Response<Stream>> ExportStopNamesAsync(string lang = "en");
    Task<IList<LexiconMap>> LoadAllByTypeAsync(LexiconMapType type);
    Task<IList<LexiconMap>> LoadAllAsync();
    Task<LexiconMap> GetByIdAsync(long id);
    Task<Response<LexiconMap>> UpdateAsync(long id, LexiconMapUpdate source);
}
