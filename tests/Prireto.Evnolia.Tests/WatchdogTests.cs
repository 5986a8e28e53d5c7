/*
 * Unit test of the static WatchdogPulseRegistry. Registering a job records its start time,
 * registering it again keeps that time, and a pulse gives a time no earlier. The job is then taken
 * out of the registry's private static dictionary through reflection.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Prireto.Evnolia.Services.API.Services;

namespace Prireto.Evnolia.Tests;

public class WatchdogTests
{
    [Fact]
    public void Registered_job_counts_from_its_start_and_pulses_move_it_on()
    {
        var before = DateTime.UtcNow;
        WatchdogPulseRegistry.Register("test-job");
        try
        {
            var registered = WatchdogPulseRegistry.GetAll().Single(x => x.Name == "test-job").LastPulse;
            // The first registration stamps the current UTC time.
            Assert.InRange(registered, before, DateTime.UtcNow);

            WatchdogPulseRegistry.Register("test-job");
            // A second Register of the same name leaves the first time in place.
            Assert.Equal(registered, WatchdogPulseRegistry.GetAll().Single(x => x.Name == "test-job").LastPulse);

            WatchdogPulseRegistry.Pulse("test-job");
            // Greater or equal, because a pulse right after registration can read the same clock
            // value.
            Assert.True(WatchdogPulseRegistry.GetAll().Single(x => x.Name == "test-job").LastPulse >= registered);
        }
        finally
        {
            // The registry has no removal; left in it, the job would make the host's watchdog end the test run
            var pulses = (ConcurrentDictionary<string, DateTime>)typeof(WatchdogPulseRegistry)
                .GetField("_pulses", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            pulses.TryRemove("test-job", out _);
        }
    }
}
