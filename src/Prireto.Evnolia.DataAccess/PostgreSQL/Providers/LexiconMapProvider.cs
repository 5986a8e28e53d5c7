using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Prireto.Evnolia.DataAccess.Domain.Public;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Integration.GTFS.Domain;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Providers;

/// <summary>
/// The active lexicon rules, served from memory. They are loaded from the lexicon map data services at the first
/// read and again at each <see cref="RefreshAsync"/> (LexiconMapRefreshListener calls it every minute); a failed load
/// keeps the rules loaded before.
/// </summary>
public class LexiconMapProvider : ILexiconMapProvider
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    private IReadOnlyList<LexiconRule>? _rules;

    public LexiconMapProvider(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public IReadOnlyList<LexiconRule> Rules
    {
        get
        {
            var rules = _rules;
            if (rules is not null)
            {
                return rules;
            }

            // The first read waits for the first load.
            Task.Run(() => LoadAsync(onlyWhenNotLoaded: true)).GetAwaiter().GetResult();
            return _rules ?? [];
        }
    }

    public Task RefreshAsync()
    {
        return LoadAsync(onlyWhenNotLoaded: false);
    }

    private async Task LoadAsync(bool onlyWhenNotLoaded)
    {
        await _loadLock.WaitAsync();
        try
        {
            if (onlyWhenNotLoaded && _rules is not null)
            {
                return;
            }

            using var scope = _scopeFactory.CreateScope();
            try
            {
                var dataServices = scope.ServiceProvider.GetRequiredService<ILexiconMapDataServices>();
                var maps = await dataServices.LoadAllAsync(new LexiconMapFilter { IsActive = true });
                _rules = maps
                    .Where(x => !string.IsNullOrEmpty(x.OldChars))
                    .Select(x => new LexiconRule(x.Type, x.OldChars, x.NewChars))
                    .ToList();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                scope.ServiceProvider.GetService<ILoggerFactory>()?.CreateLogger<LexiconMapProvider>()
                    .LogError(ex, "Cannot load the lexicon rules; keeping the {count} rules loaded before", _rules?.Count ?? 0);
            }
        }
        finally
        {
            _loadLock.Release();
        }
    }
}
