/*
 * Registers the Odoo configuration provider, the CQRS and plain data-context factories, the
 * data-access and domain services, and the API-facing services with the dependency-injection
 * container. Every registration here is transient, so the container creates a new instance on each
 * resolution and no instance is shared between consumers. AddOdooServices is meant to run once at
 * startup. Dependencies are only resolved when a service is first requested, so the order of these
 * calls is not significant.
 */
using Prireto.Integration.Odoo;
using Prireto.Integration.Odoo.API.Interfaces;
using Prireto.Integration.Odoo.API.Services;
using Prireto.Integration.Odoo.DataAccess.Interfaces;
using Prireto.Integration.Odoo.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.Odoo.DataAccess.PostgreSQL.Services;
using Prireto.Integration.Odoo.Interfaces;
using Prireto.Integration.Odoo.Providers;
using Prireto.Integration.Odoo.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Prireto.Evnolia.Services.API.Services.Extensions.Services
{
    /// <summary>
    /// Extension methods for the IServiceCollection interface.
    /// </summary>
    public static class OdooServicesExtensions
    {
        /// <summary>
        /// Adds Odoo related services.
        /// </summary>
        /// <param name="services"></param>
        public static void AddOdooServices(this IServiceCollection services)
        {
            services.AddTransient<IOdooConfigurationProvider, OdooConfigurationProvider>();
            // Each factory is transient, so every consumer gets its own factory instance. The
            // lifetime of any context it creates is set by the factory, not by this registration.
            services.AddTransient<IOdooCqrsDataContextFactory, OdooCqrsDataContextFactory>();
            services.AddTransient<IOdooDataContextFactory, OdooDataContextFactory>();
            services.AddTransient<IBillOfMaterialsServices, BillOfMaterialsServices>();
            services.AddTransient<IOdooCqrsDataAccessServices, OdooCqrsDataAccessServices>();
            services.AddTransient<IOdooCqrsDataRefreshServices, OdooCqrsDataRefreshServices>();
            services.AddTransient<IOdooDataAccessReadServices, OdooDataAccessReadServices>();
            services.AddTransient<IOdooHelpdeskServices, OdooHelpdeskServices>();
            services.AddTransient<IOdooProductCategoryServices, OdooProductCategoryServices>();
            services.AddTransient<IOdooProductServices, OdooProductServices>();
            services.AddTransient<IOdooTicketServices, OdooTicketServices>();
            // The interface is written with its namespace so the compiler binds to the one in
            // Integration.Odoo.Interfaces, whatever other types of the same name the imported
            // namespaces bring into scope.
            services.AddTransient<Integration.Odoo.Interfaces.IOdooVehicleOperatorServices, OdooVehicleOperatorServices>();
            services.AddTransient<Integration.Odoo.Interfaces.IOdooVehicleReadServices, OdooVehicleReadServices>();
            services.AddTransient<Integration.Odoo.Interfaces.IOdooVehicleReadServices, OdooVehicleReadServices>();
            services.AddTransient<IProductStageServices, ProductStageServices>();
            services.AddTransient<IProductStageServices, ProductStageServices>();
            services.AddTransient<IPropertyServices, PropertyServices>();
            // The API-layer services are transient. Each caller that resolves one gets a fresh
            // instance, along with fresh instances of the transient services it depends on.
            services.AddTransient<IProductCategoryApiServices, ProductCategoryApiServices>();
            services.AddTransient<IVehicleApiReadServices, VehicleApiReadServices>();
            services.AddTransient<IVehicleApiWriteServices, VehicleApiWriteServices>();
            services.AddTransient<ITicketApiServices, TicketApiServices>();
        }
    }
}
