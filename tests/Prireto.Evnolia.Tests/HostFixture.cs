using Prireto.Evnolia.Services.API;

namespace Prireto.Evnolia.Tests;

/// <summary>
/// The program's own host, set up and started as Program does, on a free loopback port. Its GTFS jobs import no feed
/// until a test points them at its own (the feeds shipped in stubs/www/gtfs would replace the tests' GTFS data).
/// </summary>
public sealed class HostFixture : IAsyncLifetime
{
    /// <summary>
    /// Each feed URL is overridden on the command line; GtfsApiTests later repoints it in the
    /// running configuration.
    /// </summary>
    public WebApplication App { get; } = Program.CreateApp(["--urls", "http://127.0.0.1:0",
        .. new[] { "StaticFeedUrl", "RealtimeFeedUrl", "AlertFeedUrl" }.Select(x => $"--GTFSServicesSettings:{x}=http://127.0.0.1:8089/gtfs/none")]);

    public IServiceProvider Services => App.Services;

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public Task InitializeAsync() => App.StartAsync();

    public async Task DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }
}

/// <summary>
/// All test classes share one host. xUnit runs the tests of one collection one at a time, which the
/// tests that change shared settings, files and state rely on.
/// </summary>
[CollectionDefinition(Name)]
public class HostCollection : ICollectionFixture<HostFixture>
{
    public const string Name = "host";
}
