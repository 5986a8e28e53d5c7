namespace Prireto.Evnolia.DataAccess.Domain.Public;

/// <summary>A lexicon rule: text to replace (in stop names, by type) and its replacement.</summary>
public class LexiconMap
{
    public LexiconMap(string oldChars, string newChars, string type, bool isActive, long id)
    {
        OldChars = oldChars;
        NewChars = newChars;
        Type = type;
        IsActive = isActive;
        Id = id;
    }

    public long Id { get; set; }
    public string OldChars { get; set; } = string.Empty;
    public string NewChars { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}

/// <summary>The types of lexicon rules: the names they apply to.</summary>
public enum LexiconMapType
{
    /// <summary>Stop names.</summary>
    Stop,
    /// <summary>Route (long) names.</summary>
    Route,
    /// <summary>Trip headsigns (destinations).</summary>
    Headsign
}

/// <summary>The filter of a lexicon rule export; an empty field does not filter.</summary>
public class LexiconMapFilter
{
    public string? Type { get; set; }
    public bool? IsActive { get; set; }
}

/// <summary>The changes to a lexicon rule; an empty field leaves its value as it is.</summary>
public class LexiconMapUpdate
{
    public string? OldChars { get; set; }
    public string? NewChars { get; set; }
    public string? Type { get; set; }
    public bool? IsActive { get; set; }
}
