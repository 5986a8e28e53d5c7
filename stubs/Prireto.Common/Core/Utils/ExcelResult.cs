// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): what reading an Excel sheet gave.
namespace Prireto.Common.Core.Utils;

public class ExcelResult<T>
{
    /// <summary>The rows that mapped without errors; null when the workbook could not be read.</summary>
    public IAsyncEnumerable<T>? Data { get; set; }
    public IList<RowError> Errors { get; set; } = [];
}
