/*
 * Registers the NDOV settings, data-context factory, read/write/state data services, domain
 * services and API services with the dependency-injection container, along with four polling task
 * classes. The settings, factory and service types are transient, so every resolution builds a
 * fresh instance. The polling tasks are singletons shared for the container's lifetime. Services
 * are resolved only when first requested, so the order of these calls does not matter.
 */
using Prireto.Integration.NDOV;
using Prireto.Integration.NDOV.DataAccess;
using Prireto.Integration.NDOV.DataAccess.Interfaces;
using Prireto.Integration.NDOV.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.NDOV.DataAccess.PostgreSQL.Services;
using Prireto.Integration.NDOV.DataAccess.Tasks;
using Prireto.Integration.NDOV.Domain;
using Prireto.Integration.NDOV.Interfaces;
using Prireto.Integration.NDOV.Services;
using Prireto.Integration.NDOV.Services.API.Interface;
using Prireto.Integration.NDOV.Services.API.Services;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Prireto.Evnolia.Services.API.Services.Extensions.Services
{
    /// <summary>
    /// Extension methods for connecting and registering all NDOV services to the DI container.
    /// </summary>
    public static class NdovServicesExtensions
    {
        /// <summary>
        /// Adds NDOV services to DI
        /// </summary>
        /// <param name="services"></param>
        public static void AddNdovServices(this IServiceCollection services)
        {
            services.AddTransient<INdovServicesSettingsProvider, NdovServicesSettingsProvider>();
			services.AddTransient<INdovDataContextFactory, NdovDataContextFactory>();
			services.AddTransient<INdovDataWriteServices, NdovDataWriteServices>();
			services.AddTransient<INdovDataReadServices, NdovDataReadServices>();
			services.AddTransient<INdovDataManagementServices, NdovDataManagementServices>();
			services.AddTransient<INdovDataStateServices, NdovDataStateServices>();
			services.AddTransient<INdovServices, NdovServices>();
			services.AddTransient<INdovStateApiServices, NdovStateApiServices>();
			services.AddTransient<INdovApiServices, NdovApiServices>();
			// The polling tasks have no interface, so consumers must ask for PollingKv6Task and
			// the others by their concrete type. Any state these singletons hold lasts across all
			// requests.
			services.AddSingleton<PollingKv6Task>();
			services.AddSingleton<PollingKv6TaskHealth>();
			services.AddSingleton<PollingKv8PassTimesTask>();
			services.AddSingleton<PollingKv15Task>();
		}
    }
}
