/*
 * Runs device update plans and info requests in three ways: directly through the executor, queued
 * on DeviceUpdatePlanScheduler, and with a DeviceInfoRequestTask built by hand. A job may store
 * its outcome after the call returns, so the tests poll the device config database until a row for
 * their device id appears. The unique device id lets the tests share the host and the database.
 * DisposeAsync removes the update results and device infos stored under that id after every test.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prireto.Common.Network.Interfaces;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Domain.Config;
using Prireto.Evnolia.Domain.Interfaces;
using Prireto.Evnolia.Services.API.Services.Devices;
using Prireto.Evnolia.UpdatePlanScheduler;
using Prireto.Integration.MQTT.Interfaces;

namespace Prireto.Evnolia.Tests;

/// <summary>
/// Device update plans against the device stand-in, whose answers are stubs/device/answers/update-plan-*.answer and
/// device-info-version.answer; each test uses its own device id and removes what was stored for it.
/// </summary>
[Collection(HostCollection.Name)]
public class UpdatePlanTests(HostFixture host) : IAsyncLifetime
{
    private readonly string _deviceId = $"update-plan-{Guid.NewGuid():N}";

    /// <summary>
    /// Every test sends to the same target and login; only the device id keeps their rows apart.
    /// </summary>
    private DeviceCommandRequestTarget Target => new() { DeviceId = _deviceId, IpAddress = "127.0.0.2", UserName = "device", Password = "device" };

    /// <summary>
    /// Id 7 is copied into the stored result's PlanId, which the first test checks.
    /// </summary>
    private static DeviceUpdatePlan Plan(params string[] commands) => new() { Id = 7, Name = "NTP on", Commands = [.. commands] };

    /// <summary>
    /// Nothing to prepare; IAsyncLifetime is implemented for the cleanup in DisposeAsync.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        await using var context = host.Get<IDeviceConfigDataContextFactory>().Create();
        await context.DeviceUpdateResults.Where(x => x.DeviceId == _deviceId).ExecuteDeleteAsync();
        await context.DeviceInfos.Where(x => x.DeviceId == _deviceId).ExecuteDeleteAsync();
    }

    /// <summary>What <paramref name="query"/> finds once a job has stored it (10 seconds at most).</summary>
    private async Task<T> WaitForAsync<T>(Func<DbContext, Task<T?>> query) where T : class
    {
        // 50 tries with 200 ms pauses give about 10 seconds. A new context on each try avoids
        // reading entities cached by an earlier try.
        for (var i = 0; i < 50; i++)
        {
            await using var context = host.Get<IDeviceConfigDataContextFactory>().Create();
            // The { } pattern returns the first non-null result.
            if (await query(context) is { } found) return found;
            await Task.Delay(200);
        }

        throw new TimeoutException("The job stored nothing");
    }

    private Task<DeviceUpdateResult?> ResultAsync(DbContext context) =>
        context.Set<DeviceUpdateResult>().SingleOrDefaultAsync(x => x.DeviceId == _deviceId);

    [Fact]
    public async Task Executor_runs_the_plan_on_the_device_and_stores_its_success()
    {
        // Execute returns a response at once, yet the result row is still polled for, since it may
        // be written after the response.
        var response = host.Get<IDeviceUpdatePlanExecutor>().Execute(Plan("uci set system.ntp.enabled=1", "uci commit system"), Target);

        Assert.True(response.IsSuccess, response.Message);
        var result = await WaitForAsync(ResultAsync);
        // The message counts the commands run: two commands give "2 commands ran".
        Assert.Equal((7L, true, "2 commands ran"), (result.PlanId, result.Success, result.Message));
    }

    [Fact]
    public async Task Executor_stops_at_a_failing_command_and_stores_the_failure()
    {
        // "reboot now" is answered as a failure, so the run stops there and the stored message
        // starts with that command in brackets.
        var response = host.Get<IDeviceUpdatePlanExecutor>().Execute(Plan("reboot now", "uci commit system"), Target);

        Assert.False(response.IsSuccess);
        var result = await WaitForAsync(ResultAsync);
        Assert.False(result.Success);
        Assert.StartsWith("[reboot now]: ", result.Message);
    }

    [Fact]
    public async Task Queued_plan_runs_as_a_config_update_job()
    {
        await host.Get<DeviceUpdatePlanScheduler>().QueueAsync(new DeviceConfigUpdateTaskData(Plan("uci commit system"), Target));

        var result = await WaitForAsync(ResultAsync);
        Assert.True(result.Success, result.Message);
    }

    [Fact]
    public async Task Queued_info_request_stores_the_device_information()
    {
        await host.Get<DeviceUpdatePlanScheduler>().QueueAsync(new DeviceInfoRequestTaskData { Target = Target, Command = "cat /etc/openwrt_version" });

        var info = await WaitForAsync(context => context.Set<DeviceInfo>().SingleOrDefaultAsync(x => x.DeviceId == _deviceId));
        Assert.Equal("23.05.3", info.Info.Trim());
    }

    [Fact]
    public async Task Info_request_of_a_failing_command_stores_nothing()
    {
        // The task is built from host services and executed directly instead of being queued, so
        // the check below follows right after Execute without polling.
        new DeviceInfoRequestTask(host.Get<IDeviceConfigDataServices>(), host.Get<INetworkCommandFactory>(), host.Get<IMqttCommandRequestFactory>(),
            new DeviceInfoRequestTaskData { Target = Target, Command = "reboot now" }, host.Get<ILoggerFactory>()).Execute();

        await using var context = host.Get<IDeviceConfigDataContextFactory>().Create();
        Assert.False(await context.DeviceInfos.AnyAsync(x => x.DeviceId == _deviceId));
    }
}
