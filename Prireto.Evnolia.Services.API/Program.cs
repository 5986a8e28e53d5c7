using Prireto.Common.Abstractions.Caching;
using Prireto.Common.Scheduler;
using Prireto.Common.Scheduler.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL;
using Prireto.Evnolia.DataAccess.PostgreSQL.Services;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Statistics;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Prireto.Evnolia.Services.API.Services.AppCode;
using Prireto.Evnolia.Services.API.Services.Asset;
using Prireto.Evnolia.Services.API.Services.Statistics;
using Prireto.Integration.OpenWisp.Services.Interfaces;
using Prireto.Evnolia.Services.API.Services;
using Prireto.Evnolia.Services.API.Services.Extensions.Services;
using Prireto.Evnolia.Services.API.Services.Filter;
using Prireto.Evnolia.Services.API.Services.Provider;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Quartz;

namespace Prireto.Evnolia.Services.API;

public class Program
{
    public static void Main(string[] args)
    {
        // Blocks until the host shuts down.
        CreateApp(args).Run();
    }

    /// <summary>
    /// Builds the host with all its services; the tests use the same set-up.
    /// </summary>
    public static WebApplication CreateApp(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Every registration must come before Build below, because the service collection can't be
        // changed after it.
        ConfigureServices(builder.Services);

        var app = builder.Build();
        // Middleware and endpoints go on the built app, and the services they use are registered
        // in ConfigureServices.
        app.UseSwagger();
        app.MapControllers();
        // This hub needs AddSignalR from ConfigureServices. Clients connect on this path.
        app.MapHub<Prireto.Infrastructure.SignalR.Server.Hubs.MqttSignalRHub>("/hubs/mqtt");
        return app;
    }

    /// <summary>
    /// Public and static so the host and the tests register the same set. When an interface is
    /// registered more than once, resolving it gives the last registration, and an IEnumerable of
    /// it gives all of them.
    /// </summary>
    public static void ConfigureServices(IServiceCollection services)
    {
        // The schema first, before any service that reads the database starts
        services.AddHostedService<EvnoliaSchemaInitializer>();

        services.AddControllers();
        // Each IApplicationModelProvider is added beside the framework's own, and all of them run
        // when the controllers' model is built. Both filters take part in that build.
        services.AddTransient<IApplicationModelProvider, ConfigToggleControllerFilter>();
        services.AddTransient<IApplicationModelProvider, OperatorControllerFilter>();
        services.AddEndpointsApiExplorer();
        // The document filter runs on each generated Swagger document.
        services.AddSwaggerGen(options => options.DocumentFilter<OperatorSwaggerFilter>());
        // The default client's base address: VehicleOnboardingServices reads the onboarding list API by a relative path
        services.AddHttpClient(Microsoft.Extensions.Options.Options.DefaultName).ConfigureHttpClient((sp, client) =>
            client.BaseAddress = new Uri(sp.GetRequiredService<IConfiguration>()["DefaultHttpClient:BaseAddress"]!));
        // Needed by the MapHub call in CreateApp.
        services.AddSignalR();

        services.AddQuartz();
        // On shutdown the Quartz host waits for running jobs to finish instead of interrupting
        // them.
        services.AddQuartzHostedService(options => options.WaitForJobsToComplete = true);
        services.AddSingleton<ISchedulerProviderService, SchedulerProviderService>();

        // This product's data access, cached providers and services, and the message bus
        services.AddEvnoliaServices();
        services.AddMessageBusServices();

        // Data services and the localization service that no registration method of the services layer registers
        services.AddTransient<Prireto.Evnolia.DataAccess.Interfaces.IEvnoliaConfigDataServices, EvnoliaConfigDataServices>();
        services.AddTransient<Prireto.Evnolia.DataAccess.Interfaces.IProofOfPlayDataServices, ProofOfPlayDataServices>();
        services.AddSingleton<Prireto.Common.Localization.Interfaces.ILocalizationService, Prireto.Common.Localization.LocalizationService>();

        // MQTT library: broker settings, clients, the stored messages, requests to the devices and the message queue
        services.AddMqttServices();

        // Odoo library: its API and the CQRS read store
        services.AddOdooServices();

        // GTFS library: the feeds and their settings, the static feed store, the realtime state and the vehicles' state
        // in it, the import and cleanup services; its read services are the product's GtfsDataProvider, which keeps the
        // reads of the library's GtfsDataReadServices
        services.AddTransient<Prireto.Integration.GTFS.Interfaces.IGTFSServicesSettingsProvider, Prireto.Integration.GTFS.Hosting.GTFSServicesSettingsProvider>();
        services.AddTransient<Prireto.Integration.GTFS.DataAccess.Provider.IGTFSOperatorSettingsProvider, Prireto.Integration.GTFS.Hosting.GTFSOperatorSettingsProvider>();
        services.AddTransient<Prireto.Integration.GTFS.Interfaces.IGTFSServices, Prireto.Integration.GTFS.Services.GTFSServices>();
        services.AddTransient<Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces.IGTFSDataReadContextFactory, Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services.GTFSDataReadContextFactory>();
        services.AddTransient<Prireto.Integration.GTFS.DataAccess.Interfaces.IGtfsDataStateServices, Prireto.Integration.GTFS.DataAccess.Services.GtfsDataStateServices>();
        services.AddTransient<Prireto.Integration.GTFS.DataAccess.Interfaces.IGtfsStaticImporter, Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services.GtfsStaticImporter>();
        // GTFSRealTimeDataServices serves both the write and the cleanup interface. It is
        // transient, so each resolution of either gets a new instance.
        services.AddTransient<Prireto.Integration.GTFS.DataAccess.Interfaces.IGTFSRealTimeDataWriteServices, Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services.GTFSRealTimeDataServices>();
        services.AddTransient<Prireto.Integration.GTFS.DataAccess.Interfaces.IGTFSDataCleanupServices, Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services.GTFSRealTimeDataServices>();
        // The read services are the product's provider itself, so the cast throws
        // InvalidCastException on resolution if IGtfsDataProvider is ever bound to another type.
        // As a singleton, the first instance resolved is kept for the host's life.
        services.AddSingleton<Prireto.Integration.GTFS.DataAccess.Interfaces.IGtfsDataReadServices>(sp =>
            (Prireto.Evnolia.DataAccess.PostgreSQL.Providers.GtfsDataProvider)sp.GetRequiredService<Prireto.Evnolia.DataAccess.Interfaces.IGtfsDataProvider>());
        services.AddSingleton<Prireto.Integration.GTFS.DataAccess.Interfaces.IGtfsStaticStore, Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services.GtfsStaticStore>();
        // One GtfsRealtimeState backs both the reader and the writer interfaces below, so the
        // reader sees what the writer stores. Binding each interface to the class directly would
        // create separate instances.
        services.AddSingleton<Prireto.Integration.GTFS.DataAccess.Services.GtfsRealtimeState>();
        services.AddSingleton<Prireto.Integration.GTFS.DataAccess.Interfaces.IGtfsRealtimeStateReader>(sp => sp.GetRequiredService<Prireto.Integration.GTFS.DataAccess.Services.GtfsRealtimeState>());
        services.AddSingleton<Prireto.Integration.GTFS.DataAccess.Interfaces.IGtfsRealtimeStateWriter>(sp => sp.GetRequiredService<Prireto.Integration.GTFS.DataAccess.Services.GtfsRealtimeState>());

        // VDV library: the stops of the VDV service (the maker registers it outside the services layer)
        services.AddTransient<Prireto.Integration.VDV.Services.API.Interfaces.IVdvApiServices, Prireto.Integration.VDV.Services.API.Services.VdvApiServices>();

        // Network library: SSH/SCP/SFTP commands to the devices (the maker registers it outside the services layer)
        services.AddTransient<Prireto.Common.Network.Interfaces.INetworkCommandFactory, Prireto.Common.Network.NetworkCommandFactory>();

        // NDOV library: the timetable and the vehicles' messages, their import, state and cleanup
        services.AddNdovServices();
        // The KV6 poller it registers: stores the vehicles' messages from the NDOV realtime feed
        services.AddHostedService(sp => sp.GetRequiredService<Prireto.Integration.NDOV.DataAccess.PollingKv6Task>());

        services.AddFortigateServices();
        services.AddOnboardingServices();
        services.AddAwsChrServices();
        services.AddMnpcServices();

        // OpenWisp library: its settings, the snapshot of its devices and the refresh that loads it (the maker registers
        // it outside the services layer)
        services.AddTransient<IOpenWispServicesSettingsProvider, Prireto.Integration.OpenWisp.Services.OpenWispServicesSettingsProvider>();
        // Registered as the class and forwarded to the interface, so callers of either get the one
        // instance and its snapshot. A second singleton binding of the interface to the class
        // would hold a snapshot of its own.
        services.AddSingleton<Prireto.Integration.OpenWisp.Services.API.Services.OpenWispApiServices>();
        services.AddSingleton<Prireto.Integration.OpenWisp.Services.API.Interfaces.IOpenWispApiServices>(sp =>
            sp.GetRequiredService<Prireto.Integration.OpenWisp.Services.API.Services.OpenWispApiServices>());
        // The refresh runs as a hosted service and starts with the others in registration order.
        services.AddHostedService<Prireto.Integration.OpenWisp.Services.OpenWispRefreshBackgroundService>();
        services.AddOpenWrtServices();

        // SignalR library: pushes to the clients of a hub (the maker registers it outside the services layer)
        services.AddSingleton(typeof(Prireto.Infrastructure.SignalR.Server.Interface.IEventPublishingServices<>),
            typeof(Prireto.Infrastructure.SignalR.Server.Services.EventPublishingServices<>));

        // Router library: the online status of the R1 routers (the maker registers it outside the services layer)
        services.AddTransient<Prireto.Integration.Router.Interfaces.IRouterServices, Prireto.Integration.Router.Services.RouterServices>();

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

        // Caches
        services.AddSingleton<ICacheService, MemoryCacheService>();

        // Services that no registration method of the services layer registers, beside their siblings
        services.AddTransient<IDepotInformationServices, DepotInformationServices>();
        services.AddTransient<Prireto.Evnolia.Services.API.Interfaces.IAssetTypeServices, Prireto.Evnolia.Services.API.Services.Asset.AssetTypeServices>();
        services.AddTransient<IVehicleServices, VehicleServices>();
        services.AddTransient<IVehicleStatusServices, VehicleStatusServices>();
        services.AddTransient<IVehicleStatusInfoFactory, VehicleStatusInfoFactory>();
        services.AddTransient<IVehicleStatusSimpleInfoFactory, VehicleStatusSimpleInfoFactory>();
        services.AddTransient<IVehicleOnlineServices, VehicleOnlineServices>();
        services.AddTransient<IVehicleOnboardingServices, VehicleOnboardingServices>();
        services.AddTransient<IVehicleNdovStatusServices, VehicleNdovStatusServices>();
        services.AddTransient<IOdooVehicleServices, OdooVehicleServices>();
        services.AddTransient<IStatisticsServices, StatisticsServices>();
        services.AddTransient<IEquipmentConfigurationServices, EquipmentConfigurationServices>();
        services.AddTransient<IEquipmentStatusServices, EquipmentStatusServices>();
        services.AddTransient<IAssetEnumServices, AssetEnumServices>();
        services.AddTransient<IProductTypeServices, ProductTypeServices>();
        services.AddTransient<IProductServices, ProductServices>();
        services.AddTransient<ISystemConfigurationServices, SystemConfigurationServices>();
        services.AddTransient<ICampaignServices, CampaignServices>();
        // A singleton among transients: it lives for the host's life, and any transient it takes
        // in its constructor lives that long too.
        services.AddSingleton<ICampaignProofOfPlayService, CampaignProofOfPlayService>();
        services.AddTransient<IGtfsStateApiServices, GtfsStateApiServices>();
        services.AddTransient<IGtfsApiServices, GtfsApiServices>();
        // The singleton stores keep their state across requests for the host's life.
        services.AddSingleton<IGtfsApiStore, GtfsApiStore>();
        services.AddSingleton<IModifiedJourneyStore, ModifiedJourneyStore>();
        services.AddTransient<IAvmsDummyDataService, AvmsDummyDataService>();
        services.AddTransient<IVehicleDeviceServices, VehicleDeviceServices>();
        services.AddTransient<IRecordingServices, RecordingServices>();
        services.AddTransient<Prireto.Evnolia.Domain.Interfaces.IDeviceUpdatePlanExecutor, Prireto.Evnolia.Services.API.Services.Devices.DeviceUpdatePlanExecutor>();

        // The update plan scheduler: device config update and device info request jobs on a scheduler of its own
        services.AddTransient<Prireto.Evnolia.Services.API.Services.Scheduler.DeviceUpdatePlanJobFactory>();
        // One instance, resolved both by its type and as the hosted service that runs it.
        services.AddSingleton<Prireto.Evnolia.UpdatePlanScheduler.DeviceUpdatePlanScheduler>();
        services.AddHostedService(sp => sp.GetRequiredService<Prireto.Evnolia.UpdatePlanScheduler.DeviceUpdatePlanScheduler>());

        // Background services
        services.AddHostedService<WatchdogBackgroundService>();
        // Hosted services start one after another in registration order, so these start after the
        // schema initializer and the services registered above.
        services.AddHostedService<MediaObjectMappingRefreshListener>();
        services.AddHostedService<LexiconMapRefreshListener>();
        services.AddHostedService<LRVManagerBackgroundWorkerService>();
        services.AddHostedService<OnboardingVehiclesBackgroundWorkerService>();
        services.AddHostedService<OdooCqrsBackgroundWorkerService>();
        services.AddHostedService<UiccCollectorBackgroundWorkerService>();
        services.AddHostedService<ProcessQueueWorker>();
        services.AddHostedService<AssetTypeRefreshListener>();
        services.AddHostedService<VehicleRefreshListener>();
        services.AddHostedService<SystemConfigurationRefreshListener>();
        services.AddHostedService<DisplayConfigurationRefreshListener>();
        services.AddHostedService<AvmsDummyDataBackgroundWorkerService>();
        services.AddHostedService<NdovSchedulerBackgroundWorkerService>();
        services.AddHostedService<GtfsBackgroundWorkerService>();
        services.AddHostedService<GtfsDataProviderCacheCleanupBackgroundService>();
        services.AddHostedService<GtfsAvmsBackgroundService>();
        services.AddHostedService<MaintenanceBackgroundWorkerService>();
        services.AddHostedService<MqttBackgroundListenerService>();
    }
}
