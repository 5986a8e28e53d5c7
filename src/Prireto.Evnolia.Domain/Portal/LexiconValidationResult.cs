using Prireto.Common.Core.Utils;
using Prireto.Evnolia.DataAccess.Domain.Public;

namespace Prireto.Evnolia.Domain.Portal;

/// <summary>The result of a lexicon bulk upload as logged.</summary>
public class LexiconValidationResult
{
    public List<LexiconMap>? Data { get; set; }
    public List<RowError> Error { get; set; } = [];
}
