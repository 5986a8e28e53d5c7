/*
 * Registers the Evnolia data contexts, data services, logic services, settings providers and
 * caches with the dependency injection container. A second method sets up an in-memory message bus
 * for CCTV upload progress events. Most services are transient, so each resolution gets a new
 * instance. The dashboard and device filter services, the stop property provider, the caching
 * providers, DataCache, the JSON options and ResponseCache are singletons, shared for the life of
 * the container. The two methods are independent: AddEvnoliaServices does not call
 * AddMessageBusServices, so a host that needs the bus must call both.
 */
using System.Text.Json;
using Prireto.Integration.OpenWisp.Services.Interfaces;
using Prireto.Onboarding.DataAccess.Domain;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Providers;
using Prireto.Evnolia.DataAccess.PostgreSQL.Services;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Prireto.Evnolia.Services.API.Services.Asset;
using Prireto.Evnolia.Services.API.Services.Message;
using Prireto.Evnolia.Services.API.Services.Provider;
using Prireto.Evnolia.Services.API.Services.Utils;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using SlimMessageBus.Host;
using SlimMessageBus.Host.Memory;
using SlimMessageBus.Host.Serialization.Json;

namespace Prireto.Evnolia.Services.API.Services.Extensions.Services;

public static class EvnoliaServicesExtensions
{
    /// <summary>
    /// Add Evnolia Services
    /// </summary>
    /// <param name="services">IServiceCollection</param>
    /// <param name="configure">Optional response cache configuration</param>
    public static void AddEvnoliaServices(this IServiceCollection services,
        Action<ResponseCacheOptions>? configure = null)
    {
        // Data contexts
        services.AddTransient<IEvnoliaDataContextFactory, EvnoliaDataContextFactory>();
        services.AddTransient<IEvnoliaPortalDataContextFactory, EvnoliaPortalDataContextFactory>();
        services.AddTransient<IEvnoliaConfigDataContextFactory, EvnoliaConfigDataContextFactory>();
        services.AddTransient<IEvnoliaAssetDataContextFactory, EvnoliaAssetDataContextFactory>();
        services.AddTransient<IEvnoliaPublicDataContextFactory, EvnoliaPublicDataContextFactory>();

        // Device config and CCTV upload request data contexts
        services.AddTransient<IDeviceConfigDataContextFactory, DeviceConfigDataContextFactory>();
        services.AddTransient<ICctvUploadRequestDataContextFactory, CctvUploadRequestDataContextFactory>();

        // Data Services:
        services.AddTransient<IEvnoliaPortalDataServices, EvnoliaPortalDataServices>();
        services.AddTransient<IDeviceConfigDataServices, DeviceConfigDataServices>();
        services.AddTransient<ICctvUploadRequestDataServices, CctvUploadRequestDataServices>();

        // Asset-related Data Services
        services.AddTransient<IAssetTypeDataServices, AssetTypeDataServices>();
        services.AddTransient<IAssetEnumDataServices, AssetEnumDataServices>();
        services.AddTransient<ISystemConfigurationDataServices, SystemConfigurationDataServices>();
        services.AddTransient<IProductTypeDataServices, ProductTypeDataServices>();
        services.AddTransient<IProductCategoryDataServices, ProductCategoryDataServices>();

        // Vehicle Services
        services.AddTransient<IVehicleDataServices, VehicleDataServices>();

        // Uicc Device Properties
        services.AddTransient<IUiccPropertyDataServices, UiccPropertyDataServices>();

        // Display Configuration
        services.AddTransient<IDisplayConfigurationDataServices, DisplayConfigurationDataServices>();

        // Media
        services.AddTransient<IMediaDataServices, MediaDataServices>();
        services.AddTransient<IMediaPropertyDataServices, MediaPropertyDataServices>();
        services.AddTransient<IMediaObjectMappingDataServices, MediaObjectMappingDataServices>();
        
        // Lexicon
        services.AddTransient<ILexiconMapDataServices, LexiconMapDataServices>();

        // Integration Logic Layer Services:
        services.AddSingleton<IMaintenanceDashboardServices, MaintenanceDashboardServices>();
        // DeviceFilterService is a singleton like the dashboard service above it, so one instance
        // is shared by every caller, whereas LRVManagerServices below is created anew per
        // resolution.
        services.AddSingleton<IDeviceFilterService, DeviceFilterService>();
        services.AddTransient<ILRVManagerServices, LRVManagerServices>();

        // Settings providers
        services.AddTransient<ILRVManagerSettingsProvider, LRVManagerSettingsProvider>();
        services.AddTransient<IAvmsTaskDummyDataSettingsProvider, AvmsTaskDummyDataSettingsProvider>();
        services.AddTransient<IAvmsConfigSettingsProvider, AvmsConfigSettingsProvider>();

        // AVMS and vehicle sync services
        services.AddTransient<IAvmsFeederServices, AvmsFeederServices>();
        services.AddTransient<IAvmsGeneratorServices, AvmsGeneratorServices>();
        services.AddTransient<ISyncVehicleServices, SyncVehicleServices>();
        // Binds OpenWispVehicleSyncHandler to the OpenWisp integration's handler interface, so
        // anything resolving IOpenWispDeviceRefreshedHandler gets the vehicle sync handler.
        services.AddTransient<IOpenWispDeviceRefreshedHandler, OpenWispVehicleSyncHandler>();

        // Lexicon
        services.AddTransient<ILexiconMapServices, LexiconMapServices>();

        // Display Configuration
        services.AddTransient<IDisplayConfigurationServices, DisplayConfigurationServices>();

        // Media
        services.AddTransient<IMediaServices, MediaServices>();
        services.AddTransient<IMediaPropertyServices, MediaPropertyServices>();
        services.AddTransient<IMediaObjectMappingServices, MediaObjectMappingServices>();

        // Stops
        services.AddTransient<IStopServices, StopServices>();

        // UICC Collector Services
        services.AddTransient<IUiccCollectorServices, UiccCollectorServices>();
        services.AddTransient<IUiccSshCommandService, UiccSshCommandService>();
        services.AddSingleton<IStopPropertyProvider, StopPropertyProvider>();

        // Caching Services
        services.AddSingleton<IAssetTypeProvider, AssetTypeProvider>();
        // These are singletons so that each cache exists once per container and its contents
        // outlive single requests; a transient lifetime would create a fresh instance, and so
        // fresh cached state, for every consumer.
        services.AddSingleton<IProductTypeProvider, CachedProductTypeProvider>();
        services.AddSingleton<IDemIpAddressProvider, CachedDemIpAddressProvider>();
        services.AddSingleton<IGtfsDataProvider, GtfsDataProvider>();
        services.AddSingleton<IDisplayConfigurationProvider, DisplayConfigurationProvider>();
        services.AddSingleton<IVehicleProvider, VehicleProvider>();
        services.AddSingleton<ISystemConfigurationProvider, SystemConfigurationProvider>();
        // Registered by concrete type with no interface, so consumers must depend on
        // MonitorOnlineCheckResolver itself; DataCache below is registered the same way.
        services.AddSingleton<MonitorOnlineCheckResolver>();
        // Built through a factory so the singleton receives the IServiceScopeFactory from the
        // provider. The type is named in full to select the LexiconMapProvider from the PostgreSQL
        // Providers namespace.
        services.AddSingleton<ILexiconMapProvider>(sp =>
        {
            var scopeFactory = sp.GetRequiredService<IServiceScopeFactory>();
            return new Prireto.Evnolia.DataAccess.PostgreSQL.Providers.LexiconMapProvider(scopeFactory);
        });
        services.AddSingleton<DataCache>();
        
        // Defaults apply when configure is null. The options are read once, here at registration,
        // so changing them later has no effect on the registered serializer options.
        var options = new ResponseCacheOptions();
        configure?.Invoke(options);

        // Configure JSON serializer options with property naming policy
        var jsonSerializerOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = options.PropertyNamingPolicy
        };
        // Registers this instance as the container-wide JsonSerializerOptions, so any service
        // asking for JsonSerializerOptions receives this naming policy.
        services.AddSingleton(jsonSerializerOptions);

        // ResponseCache is also a singleton, so one instance serves the whole process.
        services.AddSingleton<ResponseCache>();
    }

    /// <summary>
    /// Add Evnolia message bus Services
    /// </summary>
    /// <param name="services">IServiceCollection</param>
    public static void AddMessageBusServices(this IServiceCollection services)
    {
        // The handler must be registered itself because the consumer below names it through
        // WithConsumer, and the bus resolves it from the container.
        services.AddTransient<CctvUploadProgressMessageHandler>();

        // Configures an in-memory bus. Because EnableMessageSerialization is true, published
        // events go through the JSON serializer added below rather than reaching the consumer as
        // the same object, so the event type must be JSON serializable.
        services.AddSlimMessageBus(mbb =>
        {
            // Use In-Memory as the transport
            mbb.WithProviderMemory(cfg => { cfg.EnableMessageSerialization = true; });

            // Configure serializers
            mbb.AddJsonSerializer();

            // Topic for client
            mbb.Produce<Prireto.Integration.MQTT.Messages.MqttStatusCctvUploadProgressEvent>(x => x.DefaultTopic("cctv_upload_progress"));
            
            // The consumer topic must equal the producer's default topic, cctv_upload_progress;
            // renaming one without the other leaves published events with no consumer.
            mbb.Consume<Prireto.Integration.MQTT.Messages.MqttStatusCctvUploadProgressEvent>(consumer => consumer.Topic("cctv_upload_progress")
                .WithConsumer<CctvUploadProgressMessageHandler>());
        });
    }
}
