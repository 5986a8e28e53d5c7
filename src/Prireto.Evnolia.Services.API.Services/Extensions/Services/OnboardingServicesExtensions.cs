/*
 * Registers the onboarding services with the dependency-injection container: a data-context
 * factory, then a data-access service and a service layer for vehicle groups and again for asset
 * types. All five are transient, so each resolution yields a new instance.
 */
using Prireto.Onboarding.DataAccess.Interfaces;
using Prireto.Onboarding.DataAccess.PostgreSQL.Interfaces;
using Prireto.Onboarding.DataAccess.PostgreSQL.Services;
using Prireto.Evnolia.Services.API.Interfaces.Onboarding;
using Prireto.Evnolia.Services.API.Services.Onboarding;
using Microsoft.Extensions.DependencyInjection;

namespace Prireto.Evnolia.Services.API.Services.Extensions.Services
{
    /// <summary>
    /// Provides gateway/api extension methods for the IServiceCollection interface.
    /// </summary>
    public static class OnboardingServicesExtensions
    {
        /// <summary>
        /// Adds onboarding services.
        /// </summary>
        /// <param name="services"></param>
        public static void AddOnboardingServices(this IServiceCollection services)
        {
            services.AddTransient<IOnboardingDataContextFactory, OnboardingDataContextFactory>();
            services.AddTransient<IVehicleGroupDataAccessServices, VehicleGroupDataAccessServices>();
            // The implementation is fully qualified so the reference binds to the
            // VehicleGroupServices class in the Onboarding services namespace, whatever other
            // types of that name are in scope.
            services.AddTransient<IVehicleGroupServices, Prireto.Evnolia.Services.API.Services.Onboarding.VehicleGroupServices>();
            services.AddTransient<IAssetTypeDataAccessServices, AssetTypeDataAccessServices>();
            services.AddTransient<IAssetTypeServices, AssetTypeServices>();
        }
    }
}
