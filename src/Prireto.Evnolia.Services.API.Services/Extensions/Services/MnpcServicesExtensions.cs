using Prireto.Integration.Mikrotik.DataAccess.Interfaces;
using Prireto.Integration.Mikrotik.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.Mikrotik.DataAccess.PostgreSQL.Services;
using Prireto.Integration.Mikrotik.Interfaces;
using Prireto.Integration.Mikrotik.Providers;
using Prireto.Integration.Mikrotik.Services;
using Prireto.MNPC.Services.API.Interfaces;
using Prireto.MNPC.Services.API.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Prireto.Evnolia.Services.API.Services.Extensions.Services
{
    /// <summary>
    /// Represents a set of static methods for configuring MNPC services for dependency injection in the Prireto services API.
    /// </summary>
    public static class MnpcServicesExtensions
    {
        /// <summary>
        /// Extends the functionality of a collection of service descriptors for a .NET Core
        /// application.
        /// </summary>
        /// <param name="services">IServiceCollection represents a collection of
        /// service descriptors, which can be used to configure and register services in a .NET
        /// Core application.</param>
        public static void AddMnpcServices(this IServiceCollection services)
        {
            // All MNPC and Mikrotik types are transient, so each resolve builds a new instance and
            // none keeps state between consumers.
            services.AddTransient<IMNPCApiServices, MNPCApiServices>();
            services.AddTransient<IMikrotikMainRouterServices, MikrotikMainRouterServices>();
            services.AddTransient<IMikrotikDataAccessServices, MikrotikDataAccessServices>();
            // The data context factory is transient too, so every service that takes it gets its
            // own factory instance.
            services.AddTransient<IMikrotikDataContextFactory, MikrotikDataContextFactory>();
            services.AddTransient<IMikrotikRouterServices, MikrotikRouterServices>();
            services.AddTransient<IRouterInfoServices, RouterInfoServices>();
            // The namespace-qualified name pins the Mikrotik RouterServices, so a same-named type
            // from another imported namespace cannot be bound here.
            services.AddTransient<IRouterServices, Integration.Mikrotik.Services.RouterServices>();
            services.AddTransient<IConnectionInfoProvider, ConnectionInfoProvider>();
            services.AddTransient<IRouterConfigurationInfoProvider, RouterConfigurationInfoProvider>();
        }
    }
}
