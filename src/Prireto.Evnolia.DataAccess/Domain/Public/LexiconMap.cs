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

/// <summary>The types of lexicon rules.</summary>
public enum LexiconMapType
{
}

/// <summary>The filter of a lexicon rule export.</summary>
public class LexiconMapFilter
{
}

/// <summary>The changes to a lexicon rule.</summary>
public class LexiconMapUpdate
{
}
