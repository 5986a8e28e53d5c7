using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services
{
    /// <summary>
    /// Background service that monitors critical jobs and terminates the process via <see cref="Environment.Exit"/>
    /// if any job has not pulsed within its expected interval.
    /// </summary>
    public class WatchdogBackgroundService : BackgroundService
    {
        /// <summary>
        /// With the 30-second sweep, a job is flagged between 2:00 and 2:30 after its last pulse.
        /// </summary>
        private static readonly TimeSpan GracePeriod = TimeSpan.FromMinutes(2);
        private readonly ILogger<WatchdogBackgroundService> _logger;

        public WatchdogBackgroundService(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<WatchdogBackgroundService>();
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // On shutdown this throws OperationCanceledException, which ends the loop; the
                // first check comes 30 seconds after start.
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);

                var now = DateTime.UtcNow;

                foreach (var (name, lastPulse) in WatchdogPulseRegistry.GetAll())
                {
                    var elapsed = now - lastPulse;
                    // Strictly greater: a last pulse at 12:00:00 still passes at 12:02:00 and
                    // triggers at 12:02:01.
                    if (elapsed > GracePeriod)
                    {
                        _logger.LogError(
                            "Watchdog triggered! [{JobName}] last pulsed at {LastPulse} ({Delay} ago). Terminating process.",
                            name, lastPulse, elapsed);

                        // Exits at the first stalled job found; jobs later in the same sweep go
                        // unchecked.
                        Environment.Exit(1);
                    }
                    else
                    {
                        _logger.LogDebug("Watchdog OK for [{JobName}]. Last pulse: {LastPulse} ({Delay} ago).", name, lastPulse, elapsed);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Registry shared between the background jobs and the <see cref="WatchdogBackgroundService"/> so that jobs
    /// can report their liveness without a direct dependency on the watchdog.
    /// </summary>
    public static class WatchdogPulseRegistry
    {
        /// <summary>
        /// Pulse adds a name that was never registered, so it is monitored from then on; a repeated
        /// Register keeps the earlier timestamp.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> _pulses = new();

        /// <summary>Registers a job that will subsequently be monitored for liveness.</summary>
        public static void Register(string name) => _pulses.TryAdd(name, DateTime.UtcNow);

        /// <summary>Records the current UTC time as the last pulse of a job.</summary>
        public static void Pulse(string name) => _pulses[name] = DateTime.UtcNow;

        /// <summary>Returns all registered job names together with their last-pulse timestamp.</summary>
        public static IEnumerable<(string Name, DateTime LastPulse)> GetAll()
            => _pulses.Select(kvp => (kvp.Key, kvp.Value));
    }
}
