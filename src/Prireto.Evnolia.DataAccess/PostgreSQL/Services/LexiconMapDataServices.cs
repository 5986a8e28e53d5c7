/*
 * Imports, lists, reads and updates lexicon rules, with each call opening its own public-schema
 * context. A rule's identity is its trimmed original text plus its type, both compared without
 * case. The import merges incoming rows on that key, and UpdateAsync refuses a change that would
 * collide with another rule. Types pass through NormalizeType, so a type that matches a
 * LexiconMapType name is stored in the enum's own spelling.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Public;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>
/// The lexicon rules in the public schema: text to replace in the names of a type (stops, routes, headsigns). A rule
/// is known by its original text and type, compared without case.
/// </summary>
public class LexiconMapDataServices : ILexiconMapDataServices
{
    private readonly IEvnoliaPublicDataContextFactory _dataContextFactory;
    private readonly ILogger<LexiconMapDataServices> _logger;

    public LexiconMapDataServices(IEvnoliaPublicDataContextFactory dataContextFactory,
        ILogger<LexiconMapDataServices> logger)
    {
        _dataContextFactory = dataContextFactory;
        _logger = logger;
    }

    /// <summary>Stores the rules in one transaction: a rule whose original text and type are known replaces that
    /// rule's replacement and state, the others are added.</summary>
    public async Task<Response<bool>> ImportAsync(IAsyncEnumerable<LexiconMap> lexiconMaps)
    {
        // All rows are read and checked before any database work. The first row with a blank
        // original text or type returns an Error, and nothing is written.
        var rules = new List<LexiconMap>();
        await foreach (var item in lexiconMaps)
        {
            if (string.IsNullOrWhiteSpace(item.OldChars) || string.IsNullOrWhiteSpace(item.Type))
            {
                return Response<bool>.Error("Each lexicon rule needs its original text and its type", nameof(ImportAsync));
            }

            // The original and replacement texts are trimmed, and a missing replacement becomes an
            // empty string.
            var rule = new LexiconMap(item.OldChars.Trim(), item.NewChars?.Trim() ?? string.Empty, NormalizeType(item.Type), item.IsActive, 0);
            // The last row of the same original text and type wins.
            rules.RemoveAll(x => SameKey(x, rule.OldChars, rule.Type));
            // Adding after RemoveAll places the kept row where its key last occurred. For example,
            // rows ("St.", T), ("Ave", T), ("st.", T) end up as "Ave" followed by "st.".
            rules.Add(rule);
        }

        if (rules.Count == 0)
        {
            // Reached only when the stream had no rows; no context is opened.
            return Response<bool>.Success(true, "No lexicon rules to import", nameof(ImportAsync));
        }

        try
        {
            // The transaction covers the whole merge. If SaveChangesAsync throws, the transaction
            // is disposed without a commit and nothing is kept.
            await using var context = _dataContextFactory.Create();
            await using var transaction = await context.Database.BeginTransactionAsync();
            var types = rules.Select(x => x.Type.ToLower()).Distinct().ToList();
            // Existing rows are loaded only for the imported types, compared lowercased in SQL.
            // The exact key match is then made in memory by SameKey.
            var existing = await context.LexiconMaps.Where(x => types.Contains(x.Type.ToLower())).ToListAsync();
            foreach (var rule in rules)
            {
                // Added rules are not put into existing. The rules list is already unique by key,
                // so no second match can arise.
                var stored = existing.FirstOrDefault(x => SameKey(x, rule.OldChars, rule.Type));
                if (stored is null)
                {
                    context.LexiconMaps.Add(rule);
                }
                else
                {
                    // A match keeps its stored original text, type and id; only the replacement
                    // and the active flag change.
                    stored.NewChars = rule.NewChars;
                    stored.IsActive = rule.IsActive;
                }
            }

            await context.SaveChangesAsync();
            await transaction.CommitAsync();
            return Response<bool>.Success(true, $"{rules.Count} lexicon rules imported", nameof(ImportAsync));
        }
        catch (DbUpdateException ex)
        {
            _logger.LogError(ex, "Cannot import {count} lexicon rules", rules.Count);
            // The inner exception's message, when there is one, is returned instead of the
            // wrapper's.
            return Response<bool>.Error(ex.InnerException?.Message ?? ex.Message, nameof(ImportAsync));
        }
    }

    public async Task<IList<LexiconMap>> LoadAllByTypeAsync(string type)
    {
        // LoadAllAsync ignores a blank type, so a blank type here returns every rule.
        return await LoadAllAsync(new LexiconMapFilter { Type = type });
    }

    public async Task<IList<LexiconMap>> LoadAllAsync(LexiconMapFilter? filters = null)
    {
        await using var context = _dataContextFactory.Create();
        var query = context.LexiconMaps.AsNoTracking();
        // The filter type is trimmed and lowercased and compared with the lowercased column, so "
        // Abc " matches a stored "ABC".
        if (!string.IsNullOrWhiteSpace(filters?.Type))
        {
            var type = filters.Type.Trim().ToLower();
            query = query.Where(x => x.Type.ToLower() == type);
        }

        // Without IsActive, both active and inactive rules are returned.
        if (filters?.IsActive is { } isActive)
        {
            query = query.Where(x => x.IsActive == isActive);
        }

        return await query.OrderBy(x => x.Type).ThenBy(x => x.Id).ToListAsync();
    }

    public async Task<LexiconMap?> GetByIdAsync(long id)
    {
        await using var context = _dataContextFactory.Create();
        // Null when no rule has the id.
        return await context.LexiconMaps.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
    }

    public async Task<Response<LexiconMap>> UpdateAsync(long id, LexiconMapUpdate source)
    {
        // Null fields leave the stored values unchanged. An original text that is given but blank
        // is refused instead.
        if (source.OldChars is not null && string.IsNullOrWhiteSpace(source.OldChars))
        {
            return Response<LexiconMap>.Error("The original text of a lexicon rule is required", nameof(UpdateAsync));
        }

        // A given type must name a defined LexiconMapType member; case is ignored.
        if (source.Type is not null && !IsKnownType(source.Type))
        {
            return Response<LexiconMap>.Error(
                $"'{source.Type}' is not a lexicon type; valid types are {string.Join(", ", Enum.GetNames<LexiconMapType>())}",
                nameof(UpdateAsync));
        }

        try
        {
            await using var context = _dataContextFactory.Create();
            // Loaded with tracking so that SaveChangesAsync writes the assignments below.
            var entity = await context.LexiconMaps.FirstOrDefaultAsync(x => x.Id == id);
            if (entity is null)
            {
                return Response<LexiconMap>.Error($"Lexicon rule {id} not found", nameof(UpdateAsync));
            }

            var oldChars = source.OldChars?.Trim() ?? entity.OldChars;
            var type = source.Type is null ? entity.Type : NormalizeType(source.Type);
            var lowerOldChars = oldChars.ToLower();
            var lowerType = type.ToLower();
            // The rule's own row is excluded, so saving it with its current text and type, or with
            // only a change of casing, is not a duplicate.
            var duplicate = await context.LexiconMaps.AnyAsync(x =>
                x.Id != id && x.OldChars.ToLower() == lowerOldChars && x.Type.ToLower() == lowerType);
            if (duplicate)
            {
                return Response<LexiconMap>.Error($"A lexicon rule for '{oldChars}' with type '{type}' already exists",
                    nameof(UpdateAsync));
            }

            entity.OldChars = oldChars;
            entity.Type = type;
            // The replacement can be set to an empty string but not to null, because null keeps
            // the stored value.
            entity.NewChars = source.NewChars?.Trim() ?? entity.NewChars;
            entity.IsActive = source.IsActive ?? entity.IsActive;
            await context.SaveChangesAsync();
            return Response<LexiconMap>.Success(entity, string.Empty, nameof(UpdateAsync));
        }
        catch (DbUpdateException ex)
        {
            _logger.LogError(ex, "Cannot update the lexicon rule {id}", id);
            return Response<LexiconMap>.Error(ex.InnerException?.Message ?? ex.Message, nameof(UpdateAsync));
        }
    }

    private static bool IsKnownType(string type)
    {
        // TryParse also accepts numeric strings such as "42"; IsDefined then rejects any value
        // that no member has.
        return Enum.TryParse<LexiconMapType>(type.Trim(), true, out var parsed) && Enum.IsDefined(parsed);
    }

    /// <summary>The type's name as <see cref="LexiconMapType"/> spells it; an unknown type as given.</summary>
    private static string NormalizeType(string type)
    {
        var trimmed = type.Trim();
        // Parsing the trimmed text again yields the member, and ToString gives its declared name.
        // A defined numeric string such as "1" therefore becomes the name of the member whose
        // value is 1.
        return IsKnownType(trimmed) ? Enum.Parse<LexiconMapType>(trimmed, true).ToString() : trimmed;
    }

    private static bool SameKey(LexiconMap rule, string oldChars, string type)
    {
        // Ordinal comparison that ignores case, applied only to rows already in memory.
        return string.Equals(rule.OldChars, oldChars, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(rule.Type, type, StringComparison.OrdinalIgnoreCase);
    }
}
