// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): the errors of one Excel row.
namespace Prireto.Common.Core.Utils;

public class RowError
{
    public int RowNumber { get; set; }
    public IList<string> Messages { get; set; } = [];
}
