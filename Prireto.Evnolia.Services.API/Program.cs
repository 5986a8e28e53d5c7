using Prireto.Common.Abstractions.Caching;
using Prireto.Common.Scheduler;
using Prireto.Common.Scheduler.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Prireto.Evnolia.Services.API.Services;
using Prireto.Evnolia.Services.API.Services.Filter;
using Prireto.Evnolia.Services.API.Services.Provider;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Quartz;

namespace Prireto.Evnolia.Services.API;

public class Program
{
    public static void Main(string[] args)
    {
        CreateApp(args).Run();
    }

    /// <summary>
    /// Builds the host with all its services; the tests use the same set-up.
    /// </summary>
    public static WebApplication CreateApp(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        ConfigureServices(builder.Services);

        var app = builder.Build();
        app.UseSwagger();
        app.MapControllers();
        return app;
    }

    public static void ConfigureServices(IServiceCollection services)
    {
        services.AddControllers();
        services.AddTransient<IApplicationModelProvider, ConfigToggleControllerFilter>();
        services.AddTransient<IApplicationModelProvider, OperatorControllerFilter>();
        services.AddEndpointsApiExplorer();
        services.AddSwaggerGen(options => options.DocumentFilter<OperatorSwaggerFilter>());
        services.AddHttpClient();

        services.AddQuartz();
        services.AddQuartzHostedService(options => options.WaitForJobsToComplete = true);
        services.AddSingleton<ISchedulerProviderService, SchedulerProviderService>();

        // Settings providers
        services.AddTransient<IOperatorInfoSettingsProvider, OperatorInfoSettingsProvider>();
        services.AddTransient<IVehicleInfoSettingsProvider, VehicleInfoSettingsProvider>();
        services.AddTransient<ICctvUploadSettingsProvider, CctvUploadSettingsProvider>();
        services.AddTransient<IMaintenanceDashboardSettingsProvider, MaintenanceDashboardSettingsProvider>();
        services.AddTransient<IMediaSettingsProvider, MediaSettingsProvider>();
        services.AddTransient<IOnboardingInfoSettingsProvider, OnboardingInfoSettingsProvider>();
        services.AddTransient<ISystemConfigInfoSettingsProvider, SystemConfigInfoSettingsProvider>();
        services.AddTransient<IAutoRemoteUpdateBaseSettingsProvider, AutoRemoteUpdateBaseSettingsProvider>();
        services.AddTransient<IR5AutoRemoteUpdateSettingsProvider, R5AutoRemoteUpdateSettingsProvider>();
        services.AddTransient<ILRVManagerSettingsProvider, LRVManagerSettingsProvider>();
        services.AddTransient<IAvmsTaskDummyDataSettingsProvider, AvmsTaskDummyDataSettingsProvider>();
        services.AddTransient<IAvmsConfigSettingsProvider, AvmsConfigSettingsProvider>();

        // Caches and queues
        services.AddSingleton<ICacheService, MemoryCacheService>();
        services.AddSingleton<DataCache>();
        services.AddSingleton(new System.Text.Json.JsonSerializerOptions());
        services.AddSingleton<ResponseCache>();

        // Services
        services.AddSingleton<IDeviceFilterService, DeviceFilterService>();
        services.AddTransient<IDepotInformationServices, DepotInformationServices>();
        services.AddTransient<ILRVManagerServices, LRVManagerServices>();

        // Background services
        services.AddHostedService<WatchdogBackgroundService>();
        services.AddHostedService<LRVManagerBackgroundWorkerService>();
    }
}
