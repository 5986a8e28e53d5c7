using Prireto.Integration.MQTT;
using Prireto.Integration.MQTT.AppCode;
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL.Services;
using Prireto.Integration.MQTT.Factories;
using Prireto.Integration.MQTT.Interfaces;
using Prireto.Integration.MQTT.Services;
using Prireto.Integration.MQTT.Services.API.Interfaces;
using Prireto.Integration.MQTT.Services.API.Services;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Prireto.Evnolia.Services.API.Services.Extensions.Services
{
    /// <summary>
    /// The code represents a set of service registrations for a C# application,specifically for MQTT
    /// (Message Queuing Telemetry Transport).
    /// </summary>
    public static class MqttServicesExtensions
    {
        /// <summary>
        /// Extends the functionality of a collection of service descriptors for a .NET Core
        /// application.
        /// </summary>
        /// <param name="services">IServiceCollection represents a collection of
        /// service descriptors, which can be used to configure and register services in a .NET
        /// Core application.</param>
        public static void AddMqttServices(this IServiceCollection services)
        {
            // Everything up to the queue is transient. Only the work-item queue below is shared
            // across the container.
            services.AddTransient<IMqttClientSettingsProvider, MqttClientSettingsProvider>();
            services.AddTransient<IMqttClientProvider, MqttClientProvider>();
            services.AddTransient<IMqttDataContextFactory, MqttDataContextFactory>();
            services.AddTransient<IMqttDataAccessServices, MqttDataAccessServices>();
            services.AddTransient<IMqttDataManagementServices, MqttDataManagementServices>();
            services.AddTransient<IMqttCommandRequestFactory, MqttCommandRequestFactory>();
            services.AddTransient<IMqttRequestResponseServices, MqttRequestResponseServices>();
            services.AddTransient<IMqttCommandResponseServices, MqttCommandResponseServices>();
            services.AddTransient<IMqttCpuManagementServices, MqttCpuManagementServices>();
            services.AddTransient<IMqttMcuManagementServices, MqttMcuManagementServices>();
            services.AddTransient<IMqttMessageProcessingServices, MqttMessageProcessingServices>();
            services.AddTransient<IMqttLowLevelRequestResponseServices, MqttLowLevelRequestResponseServices>();
            services.AddTransient<IMqttApiServices, MqttApiServices>();
            // There is one queue instance, registered by its concrete type so it can also be
            // resolved by class.
            services.AddSingleton<ChannelProcessQueue<MqttWorkItem>>();
            // The interface forwards to that same singleton. Registering ChannelProcessQueue under
            // the interface directly would create a second queue, and items written through one
            // type would never reach readers of the other.
            services.AddSingleton<IProcessQueue<MqttWorkItem>>(sp => sp.GetRequiredService<ChannelProcessQueue<MqttWorkItem>>());
        }
    }
}
