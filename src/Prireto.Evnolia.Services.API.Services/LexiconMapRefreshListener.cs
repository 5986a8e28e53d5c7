/*
 * Refreshes the lexicon map provider once a minute for as long as the host runs, creating a fresh
 * data context on each pass.
 */
using Prireto.Infrastructure.SignalR.Server;
using Prireto.Evnolia.DataAccess;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Domain.Settings;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Prireto.Evnolia.Services.API.Services
{
    public class LexiconMapRefreshListener : BackgroundService
    {
        private IEvnoliaPublicDataContextFactory _dataContextFactory;
        private ILexiconMapProvider _lexiconMapProvider;
        private readonly ILogger<LexiconMapRefreshListener> _logger;

        public LexiconMapRefreshListener(IEvnoliaPublicDataContextFactory dataContextFactory, ILexiconMapProvider lexiconMapProvider, ILoggerFactory loggerFactory)
        {
            _dataContextFactory = dataContextFactory;
            _lexiconMapProvider = lexiconMapProvider;
            _logger = loggerFactory.CreateLogger<LexiconMapRefreshListener>();
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var timeDelayForRefreshCache = TimeSpan.FromMinutes(1);

            while (!stoppingToken.IsCancellationRequested)
            {
                // Declared with using inside the loop body, so each context is disposed at the end
                // of its own pass, after the delay.
                using var context = _dataContextFactory.Create();
                // The first refresh runs at once on start. An exception here is not caught, so it
                // leaves ExecuteAsync and ends the loop.
                await _lexiconMapProvider.RefreshAsync();

                // Cancelling the stopping token during this delay throws and stops the loop.
                await Task.Delay(timeDelayForRefreshCache, stoppingToken);
            }
        }
    }
}
